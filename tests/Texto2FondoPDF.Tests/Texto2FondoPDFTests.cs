/*
 * Runs the compiled program as a separate process from its own folder against a fresh three-page
 * PDF in a per-test temporary folder. Each test writes a copy of the sample configuration with one
 * text replacement, passes arguments, then checks the XML response (the RS attribute and the Error
 * element), the page content streams, or log lines filtered by the run's process id. Tests run one
 * at a time because they share the program folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

// Las pruebas comparten la carpeta del programa (respuesta por defecto, Logs/, Temporales/).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Texto2FondoPDF.Tests
{
    /// <summary>
    /// Arranca el programa compilado como proceso, desde su carpeta, sobre archivos en una carpeta temporal.
    /// </summary>
    public class Texto2FondoPDFTests : IDisposable
    {
        /// <summary>
        /// Swaps the test project path segment for "src" in the test output path, so the program's
        /// build output must mirror the test's folder layout; for example
        /// .../tests/Texto2FondoPDF.Tests/bin/Debug/ becomes .../src/bin/Debug/.
        /// </summary>
        static readonly string Carpeta = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Texto2FondoPDF.Tests"), "src");
        static readonly string Respuesta = Path.Combine(Carpeta, "Texto2FondoPDF_Resp.xml");
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, which Dispose
        /// deletes.
        /// </summary>
        readonly string temporal = Directory.CreateTempSubdirectory("Texto2FondoPDF").FullName;
        readonly string pdf;
        readonly byte[] original;

        public Texto2FondoPDFTests()
        {
            pdf = Path.Combine(temporal, "doc.pdf");
            Document document = new Document();
            PdfWriter.GetInstance(document, new FileStream(pdf, FileMode.Create));
            document.Open();
            for (int i = 1; i <= 3; i++)
            {
                document.NewPage();
                document.Add(new Paragraph("Pagina " + i));
            }
            document.Close();
            // Kept to prove that a failed run leaves the PDF byte-for-byte unchanged.
            original = File.ReadAllBytes(pdf);
        }

        public void Dispose() => Directory.Delete(temporal, true);

        /// <summary>La configuracion de ejemplo, con un cambio.</summary>
        string Config(string de = "Helvetica", string a = "Helvetica")
        {
            string config = Path.Combine(temporal, "config.xml");
            // With the default arguments the text is unchanged; Replace hits every occurrence, and
            // an empty replacement removes a whole tag.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(Carpeta, "Texto2FondoPDF_Config.xml")).Replace(de, a));
            return config;
        }

        /// <summary>Ejecuta el programa y devuelve su PID.</summary>
        static int Ejecutar(params string[] args)
        {
            // Removing the default response first keeps a stale file from passing a test, and lets
            // the argument tests assert that no response is written.
            File.Delete(Respuesta);
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Carpeta, "Texto2FondoPDF")) { WorkingDirectory = Carpeta };
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using Process proceso = Process.Start(info);
            proceso.WaitForExit();
            // The PID is what ties this run to its lines in the shared log files.
            return proceso.Id;
        }

        static (string RS, string Error) LeerRespuesta(string ruta)
        {
            XElement raiz = XDocument.Load(ruta).Root;
            // A missing attribute or element casts to null, so a success must hold an empty Error
            // element to equal "".
            return ((string)raiz.Attribute("RS"), (string)raiz.Element("Error"));
        }

        string[] Paginas()
        {
            PdfReader reader = new PdfReader(pdf);
            // Latin1 maps each byte to one char, so operators such as "150 Tz" and
            // "(CONFIDENCIAL)" in the raw content can be matched as text.
            string[] paginas = Enumerable.Range(1, reader.NumberOfPages).Select(i => Encoding.Latin1.GetString(reader.GetPageContent(i))).ToArray();
            reader.Close();
            return paginas;
        }

        static string[] LineasDebug(int pid) => Directory.GetFiles(Path.Combine(Carpeta, "Logs"), "*.debug")
            .SelectMany(File.ReadAllLines).Where(l => l.Contains("PID:" + pid + " -> ")).ToArray();

        [Fact]
        public void ModoDiagonal_MarcaCadaPaginaYReemplazaElPdf()
        {
            Ejecutar(Config(), pdf, "CONFIDENCIAL");

            Assert.Equal(("0", ""), LeerRespuesta(Respuesta));
            string[] paginas = Paginas();
            Assert.Equal(3, paginas.Length);
            Assert.All(paginas, p => Assert.Contains("(CONFIDENCIAL)", p));
        }

        [Fact]
        public void ModoEscalado_CreaLaCarpetaDeRespuestaYEscalaElTexto()
        {
            string respuesta = Path.Combine(temporal, "nueva", "respuesta.xml");

            // Sets the width scale to 150 and passes a response path whose "nueva" folder does not
            // exist yet.
            Ejecutar(Config("<Escala_Ancho_Letra>0<", "<Escala_Ancho_Letra>150<"), pdf, "BORRADOR", "SI", respuesta);

            Assert.Equal(("0", ""), LeerRespuesta(respuesta));
            // The Tz operator must come before the text it scales.
            Assert.All(Paginas(), p => Assert.Matches(@"150 Tz[\s\S]*\(BORRADOR\)", p));
        }

        [Theory]
        [InlineData(" si ", true)]
        [InlineData("NO", false)]
        public void Debug_EscribeElRastroSoloConSi(string debug, bool rastro)
        {
            int pid = Ejecutar(Config(), pdf, "CONFIDENCIAL", debug);

            string[] lineas = LineasDebug(pid);
            Assert.Equal(rastro, lineas.Length > 0);
            if (rastro)
                for (int i = 1; i <= 3; i++)
                    Assert.Contains(lineas, l => l.EndsWith("La pagina #" + i + " ha sido marcada exitosamente."));
        }

        [Theory]
        [InlineData("Helvetica", "NoExiste", "NoExiste")]
        [InlineData("<Tamanio>40<", "<Tamanio>0<", "Font size too small")]
        public void ErrorAlMarcar_RespondeErrorYDejaElPdf(string de, string a, string mensaje)
        {
            int pid = Ejecutar(Config(de, a), pdf, "CONFIDENCIAL");

            (string rs, string error) = LeerRespuesta(Respuesta);
            Assert.Equal("-1", rs);
            Assert.Contains(mensaje, error);
            Assert.Equal(original, File.ReadAllBytes(pdf));
            // A failed run must not leave its temporary copy, named with the run's PID, behind.
            Assert.Empty(Directory.GetFiles(Path.Combine(Carpeta, "Temporales"), "*_id-" + pid + ".pdf"));
        }

        [Fact]
        public void EtiquetaFaltante_RespondeErrorPorElCatchGeneral()
        {
            // Deletes the Angulo tag entirely.
            Ejecutar(Config("<Angulo>45</Angulo>", ""), pdf, "CONFIDENCIAL");

            Assert.Equal("-1", LeerRespuesta(Respuesta).RS);
            Assert.Equal(original, File.ReadAllBytes(pdf));
        }

        [Theory]
        [InlineData("El argumento correspondiente a debug tiene un valor erroneo: QUIZA.", "{config}", "{pdf}", "X", "quiza")]
        [InlineData("No se encuentra el archivo de configuracion", "no-existe.xml", "{pdf}", "X")]
        [InlineData("No existe en la ruta especificada.", "{config}", "no-existe.pdf", "X")]
        [InlineData("se recibieron 2 y se esperaban minimo 3", "{config}", "{pdf}")]
        [InlineData("El nombre del archivo de configuracion y el nombre del archivo de respuesta son iguales.", "{config}", "{pdf}", "X", "NO", "{config}")]
        public void ArgumentoErroneo_SoloLoRegistraElLog(string mensaje, params string[] args)
        {
            string config = Config();
            // Placeholders become the real config and PDF paths.
            int pid = Ejecutar(args.Select(a => a.Replace("{config}", config).Replace("{pdf}", pdf)).ToArray());

            Assert.Contains(File.ReadAllLines(Path.Combine(Carpeta, "Logs", "Texto2FondoPDF.log")),
                l => l.Contains("PID:" + pid + " -> V 1.0.0.0 ") && l.Contains(mensaje));
            // Argument errors are only logged; no response file is written.
            Assert.False(File.Exists(Respuesta));
            Assert.Equal(original, File.ReadAllBytes(pdf));
        }
    }
}
