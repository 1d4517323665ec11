/*
 * Stamps a text watermark onto every page of a PDF and replaces the original file with the stamped
 * copy, taking font, colour, size and placement from an XML configuration file. Main checks the
 * arguments and files, reads the configuration, writes the stamped copy into a Temporales folder
 * beside the working directory, then deletes the original and moves the copy into its place.
 * WriteTextToDocument draws the text on each page inside a text block that Main opens and closes.
 * WriteXML_Result writes the response file, with RS 0 for success and RS -1 with the error text
 * for failure. Argument checks that fail only log and exit, because no response path is known yet
 * at that point.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Globalization;
using iTextSharp.text.pdf;
using iTextSharp.text;


namespace Texto2FondoPDF
{
    class Program_Texto2FondoPDF
    {
        /// <summary>
        /// Arguments in order are the configuration file, the PDF, the watermark text, an optional
        /// debug flag (SI/NO) and an optional response file path.
        /// </summary>
        public static void Main(string[] args)
        {
            string respuesta = null;
            string tipografia = null;
            string Ruta_Temporal = null;
            string salida = null;
            string debug = null;
            string numero_modif;
            string pdf = null;
            string texto = null;
            string archivo_ruta = null;
            string Ruta_Archivo_Resp = null;
            // Becomes true only once the original PDF is confirmed gone, so the outer catch knows
            // whether the temporary file is the only remaining copy.
            bool original_eliminado = false;

            // Anything thrown here and not caught further in, such as a missing or unparsable
            // configuration tag or an unreadable PDF, ends in the outer catch.
            try
            {

                //-------------------------------------------------  Se validan: Las DLL requeridas y Los diferentes argumentos -----------------------------------------

                //----- Validacion de las librerias.
                if (!File.Exists(System.IO.Directory.GetCurrentDirectory() + "/itextsharp.dll"))
                {
                    // Logs to the general log only, because debug is not yet decided at this
                    // point.
                    Log.debug("V " + FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + "/Texto2FondoPDF.exe").FileVersion + " la dll de itextsharp no se encuentra en el directorio del exe.", "NO", "SI");
                    // Every exit in this method uses code 0, so callers tell success from failure
                    // only through the response file's RS attribute or the logs.
                    Environment.Exit(0);
                }

                //----- Validacion de los diferentes argumentos recibidos
                int numero_argumentos = args.Length;

                //-----Validacion del ultimo parametro (Debug)
                if (numero_argumentos < 4)
                {
                    // With fewer than 4 arguments the debug log stays off.
                    debug = "NO";
                }
                else
                {
                    // Spaces are removed and the value is uppercased with a fixed culture, so " si
                    // " becomes "SI" and is accepted.
                    args[3] = args[3].Replace(" ", "");
                    args[3] = args[3].ToUpper(new CultureInfo(0X040A, false));

                    switch (args[3])
                    {
                        case "SI":
                            debug = "SI";
                            break;
                        case "NO":
                            debug = "NO";
                            break;
                        default:
                            // Any other value is rejected; it goes only to the general log, since
                            // the debug setting itself is the value in doubt.
                            Log.debug("V " + FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + "/Texto2FondoPDF.exe").FileVersion + " El argumento correspondiente a debug tiene un valor erroneo: " + args[3] + ".", "NO", "SI");
                            Environment.Exit(0);
                            break;
                    }
                }
                
                //-----Validacion de los diferentes argumentos recibidos.
                if (numero_argumentos < 3)
                {
                    // Debug is parsed before this count check, so it is already set here whenever
                    // the count passes; the minimum is three arguments.
                    Log.debug("V " + FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + "/Texto2FondoPDF.exe").FileVersion + " El numero de argumentos es incorrecto, se recibieron " + numero_argumentos.ToString() + " y se esperaban minimo 3: <Archivo de configuracion> <PDF> <Texto de marca de agua> [<debug>] [<Archivo de respuesta>].", debug, "SI");
                    Environment.Exit(0);
                }
                else
                {
                    //-----Se valida que exista el archivo de configuracion
                    if (!File.Exists(args[0]))
                    {
                        // Existence is only checked here; the file is parsed later, and a
                        // malformed file fails there instead.
                        Log.debug("V " + FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + "/Texto2FondoPDF.exe").FileVersion + " No se encuentra el archivo de configuracion " + args[0] + " en la ruta especificada.", debug, "SI");
                        Environment.Exit(0);
                    }
                    //-----Se valida que exista el archivo PDF
                    if (!File.Exists(args[1]))
                    {
                        Log.debug("V " + FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + "/Texto2FondoPDF.exe").FileVersion + " El archivo " + args[1] + " No existe en la ruta especificada.", debug, "SI");
                        Environment.Exit(0);
                    }
                    else
                    {
                        pdf = args[1];
                    }
                    //-----Se obtiene el texto de la marca de agua
                    texto = args[2];
                }
                // Without a fifth argument the response goes to Texto2FondoPDF_Resp.xml in the
                // working directory.
                if (numero_argumentos < 5)
                {
                    Ruta_Archivo_Resp = System.IO.Directory.GetCurrentDirectory() + "/" + "Texto2FondoPDF_Resp.xml";
                    // Exact string comparison, so the same file written with a different path
                    // spelling passes this check.
                    if (Ruta_Archivo_Resp == args[0])
                    {
                        Log.debug("V " + FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + "/Texto2FondoPDF.exe").FileVersion + " El nombre del archivo de configuracion y el nombre del archivo de respuesta son iguales.", debug, "SI");
                        Environment.Exit(0);
                    }
                }
                else
                {
                    // The response file is rewritten on every result, so it must not be the
                    // configuration file that is read afterwards.
                    if (args[4] == args[0])
                    {
                        Log.debug("V " + FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + "/Texto2FondoPDF.exe").FileVersion + " El nombre del archivo de configuracion y el nombre del archivo de respuesta son iguales.", debug, "SI");
                        Environment.Exit(0);
                    }
                    else
                    {
                        //------ Se valida que exista el directorio en donde se guardara el resultado
                        archivo_ruta = Path.GetDirectoryName(args[4]);

                        // GetDirectoryName gives an empty string for a bare name such as
                        // "resp.xml", meaning the working directory, which needs no check.
                        if (archivo_ruta == "")
                        {
                            Ruta_Archivo_Resp = args[4];
                        }
                        else
                        {
                            if (Directory.Exists(archivo_ruta))
                            {
                                Ruta_Archivo_Resp = args[4];
                            }
                            else
                            {
                                // These messages pass "NO" for the general log, so they appear
                                // only when debug is SI.
                                Log.debug("El directorio: " + archivo_ruta + " no existe, se procedera a crear la ruta especificada.", debug, "NO");
                                Directory.CreateDirectory(archivo_ruta);
                                Log.debug("El directorio: " + archivo_ruta + " fue creado con exito.", debug, "NO");
                                Ruta_Archivo_Resp = args[4];
                            }
                        }
                    }
                }

                // The banner and argument dump go only to the hourly debug log.
                Log.debug("************************************************************************************************************************", debug, "NO");
                Log.debug("****************************************Se inicia la ejecucion de Texto2FondoPDF ****************************************", debug, "NO");
                Log.debug("Los argumentos de entrada del Texto2FondoPDF han sido validados correctamente.", debug, "NO");
                Log.debug("Los argumentos son:\nArchivo de configuracion = " + args[0] + "\nArchivo PDF = " + pdf + "\nTexto de marca de agua = " + texto + "\nDebug = " + debug + "\nArchivo de respuesta = " + Ruta_Archivo_Resp, debug, "NO");

                Log.debug("Se comienza con la lectura del archivo de configuracion.", debug, "NO");

                //--------------------------------------------- Lectura del archivo de configuracion ------------------------------------------

                XmlReaderSettings settings_configuracion = new XmlReaderSettings();

                settings_configuracion.IgnoreComments = true;
                settings_configuracion.IgnoreWhitespace = true;

                // Comments and whitespace are dropped, so InnerXml of each value tag holds just
                // its text.
                var reader_configuracion = XmlReader.Create(args[0], settings_configuracion);//Se crea un objeto xmlReader con las configuraciones para que ignore los espacios en blanco y los comentarios.
                XmlDocument XmlDoc_configuracion = new XmlDocument();
                XmlDoc_configuracion.Load(reader_configuracion);

                //------- Lectura del archivo de configuracion
                XmlNodeList nodelist_informacion_global = XmlDoc_configuracion.GetElementsByTagName(@"Configuraciones");

                //------- Configuracion de los datos de la tipografia.
                tipografia = XmlDoc_configuracion.GetElementsByTagName(@"Tipografia")[0].InnerXml;
                // float.Parse and int.Parse use the current culture, so decimal separators in the
                // configuration must match it; a missing tag makes the [0] lookup fail and ends in
                // the outer catch.
                float Opacidad = float.Parse(XmlDoc_configuracion.GetElementsByTagName(@"Opacidad_letra")[0].InnerXml);
                int Tam_letra = int.Parse(XmlDoc_configuracion.GetElementsByTagName(@"Tamanio")[0].InnerXml);
                XmlNodeList nodelist_color = XmlDoc_configuracion.GetElementsByTagName(@"Color_Letra");
                // R, G and B go to SetRGBColorFill, which takes components from 0 to 255.
                int R = int.Parse(XmlDoc_configuracion.GetElementsByTagName(@"R")[0].InnerXml);
                int G = int.Parse(XmlDoc_configuracion.GetElementsByTagName(@"G")[0].InnerXml);
                int B = int.Parse(XmlDoc_configuracion.GetElementsByTagName(@"B")[0].InnerXml);
                // Zero selects diagonal mode, where the scaling is computed from the page; any
                // other value is used directly as horizontal scaling in percent.
                int Ancho_Letra = int.Parse(XmlDoc_configuracion.GetElementsByTagName(@"Escala_Ancho_Letra")[0].InnerXml);
                XmlNodeList nodelist_marca_agua = XmlDoc_configuracion.GetElementsByTagName(@"Posicion_Marca_Agua");
                // X, Y and Angulo apply only when Escala_Ancho_Letra is not zero.
                float X = float.Parse(XmlDoc_configuracion.GetElementsByTagName(@"X")[0].InnerXml);
                float Y = float.Parse(XmlDoc_configuracion.GetElementsByTagName(@"Y")[0].InnerXml);
                float Angulo = float.Parse(XmlDoc_configuracion.GetElementsByTagName(@"Angulo")[0].InnerXml);

                Log.debug("Los datos del archivo de configuracion han sido cargados correctamente.", debug, "NO");
                
                //-------------------------------------------------- Se inicia la marcacion del documento PDF --------------------------------------------

                int Path_Docu = pdf.Length;//Longitud del nombre de la ruta pdf.

                DateTime dt = DateTime.Now;
                // Timestamp to the second with a trailing hyphen; together with the process id
                // added below it keeps temporary names apart across runs.
                numero_modif = "_" + dt.ToString("yyyy-MM-dd_HH-mm-ss-");
                Process process = Process.GetCurrentProcess();

                string carpeta_temporal = Directory.GetCurrentDirectory() + "/" + "Temporales";

                Log.debug("Se valida la existencia de la carpeta temporal.", debug, "NO");

                if (!Directory.Exists(carpeta_temporal))
                {
                    Log.debug("La carpeta temporal no existe, se procedera con su creacion.", debug, "NO");
                    System.IO.Directory.CreateDirectory(carpeta_temporal);
                    Log.debug("La carpeta Temporal ha sido generada correctamente.", debug, "NO");
                }

                // Yields Temporales/_<timestamp>-_id-<pid>.pdf; this path is also what the catch
                // blocks delete.
                Ruta_Temporal = carpeta_temporal + "/" + numero_modif + "_id-" + process.Id.ToString() + ".pdf";

                Log.debug("Se genera el nombre del archivo temporal: " + numero_modif + "_id-" + process.Id.ToString() + ".pdf en la ruta: " + carpeta_temporal + ".", debug, "NO");

                // Opened outside the inner try, so an unreadable PDF goes to the outer catch,
                // which finds no temporary file yet and reports RS -1.
                PdfReader reader = new PdfReader(pdf);
                FileStream fs = null;
                PdfStamper stamper = null;
                Document document = null;

                try 
                {
                    document = new Document();

                    salida = string.Format(Ruta_Temporal, Guid.NewGuid().ToString());

                    // FileMode.Create overwrites any file already at that path.
                    fs = new FileStream(salida, FileMode.Create, FileAccess.Write);

                    // The stamper copies the reader's pages into fs and lets new content be
                    // layered onto them.
                    stamper = new PdfStamper(reader, fs);

                    // The text is encoded with the Windows-1252 code page and the font is embedded
                    // in the output; tipografia must name a font that iTextSharp can load.
                    BaseFont bf = BaseFont.CreateFont(tipografia, BaseFont.CP1252, BaseFont.EMBEDDED);

                    // One shared graphics state carries the opacity for every page; PDF alpha runs
                    // from 0 (invisible) to 1 (opaque).
                    PdfGState gs = new PdfGState();
                    gs.FillOpacity = Opacidad;
                    gs.StrokeOpacity = Opacidad;

                    Log.debug("Se procedera a cargar las paginas del documento temporal en memoria.", debug, "NO");

                    // iTextSharp numbers pages from 1, so the loop runs 1 through NumberOfPages
                    // inclusive.
                    for (int i = 1; i <= reader.NumberOfPages; i++)
                    {
                        // Sizes account for page rotation, so on a rotated page the diagonal is
                        // computed for the orientation as displayed.
                        iTextSharp.text.Rectangle pageSize = reader.GetPageSizeWithRotation(i);//Me extrae las dimensiones horizontales y verticales del documento.
                        // Over-content is drawn on top of the existing page content, so the
                        // watermark is not hidden by page images.
                        iTextSharp.text.pdf.PdfContentByte over = stamper.GetOverContent(i);//Obtengo las paginas del documento.
                        // WriteTextToDocument sets the text matrix and shows text, which needs
                        // this open text object; EndText closes it afterwards.
                        over.BeginText();
                        WriteTextToDocument(bf, pageSize, over, gs, texto, Tam_letra, R, G, B, Ancho_Letra, debug, Ruta_Archivo_Resp, X, Y, Angulo);//Escribo la marca de agua en la pagina.
                        Log.debug("La pagina #" + i.ToString() + " ha sido marcada exitosamente.", debug, "NO");
                        over.EndText();
                    }

                    Log.debug("Se termina de marcar el documento: " + Ruta_Temporal + "Con el texto: " + texto + " como marca de agua.", debug, "NO");
                
                }catch(Exception e)
                {
                    // Failure while stamping removes the partial temporary file, reports RS -1 and
                    // stops; the stream is closed first so the file can be deleted, as the finally
                    // block does not run after Environment.Exit.
                    Log.debug("Texto2FondoPDF " + e.ToString(), debug, "SI");
                    // When the failure came from WriteTextToDocument this overwrites the response
                    // it already wrote, with the same RS -1.
                    WriteXML_Result(Ruta_Archivo_Resp, "-1", e.ToString());
                    Log.debug("Se procede a eliminar el documento temporal: " + Ruta_Temporal + ".", debug, "SI");
                    if (fs != null)fs.Close();
                    File.Delete(Ruta_Temporal);
                    Log.debug("El documento: " + Ruta_Temporal + " se elimino correctamente.", debug, "SI");
                    Environment.Exit(0);
                }
                finally 
                {
                    // PdfStamper.Close writes the stamped pages out, so the temporary file is
                    // complete only after this block.
                    reader.Close();
                    if(stamper!=null)stamper.Close();
                    if (fs != null)fs.Close();
                    if (document != null)document.Close(); 
                }

                // The original is removed before the move because File.Move will not overwrite an
                // existing destination.
                File.Delete(pdf);//Se elimina el documento original.

                // If the original still exists it could not be removed, so the stamped copy is
                // discarded and the original stays as it was.
                if (File.Exists(pdf))
                {
                    Log.debug("Se procede a eliminar el documento temporal: " + Ruta_Temporal + ".", debug, "SI");
                    File.Delete(Ruta_Temporal);
                    WriteXML_Result(Ruta_Archivo_Resp, "-1", "El proceso no puede tener acceso al archivo: " + pdf + ", esta siendo utilizado por otro proceso.");
                    Log.debug("El proceso no puede tener acceso al archivo: " + pdf + ", esta siendo utilizado por otro proceso.", debug, "SI");
                    Environment.Exit(0);
                }

                // Set before the move: if File.Move throws, the outer catch keeps the temporary
                // file, which by then is the only copy of the document.
                original_eliminado = true;
                File.Move(Ruta_Temporal, pdf);//Se sustituye el documento original por el documento marcado.

                respuesta = "El documento " + pdf + " fue marcado con exito.";

                // RS 0 with an empty Error element marks success.
                WriteXML_Result(Ruta_Archivo_Resp, "0", "");

                Log.debug("Se sustituye el contenido del documento: " + pdf + "Por el contenido del documento temporal: " + Ruta_Temporal, debug, "NO");

                Log.debug("**************************************** Termina la ejecucion de Texto2FondoPDF ****************************************", debug, "NO");
                Log.debug("***********************************************************************************************************************", debug, "NO");

                Environment.Exit(0);

            }catch(Exception e)
            {
                // The general log always gets the exception, whatever the debug setting.
                Log.debug(e.ToString(), "NO", "SI");

                // Ruta_Temporal may still be null here; File.Exists returns false for null, so the
                // delete is skipped. It is also kept when the original was already deleted, as it
                // is then the only full copy of the document.
                if (File.Exists(Ruta_Temporal) && !original_eliminado)
                {
                    File.Delete(Ruta_Temporal);
                }

                // Null only if the failure happened before the response path was resolved;
                // argument checks up to then exit by themselves.
                if (Ruta_Archivo_Resp != null)
                {
                    WriteXML_Result(Ruta_Archivo_Resp, "-1", e.ToString());
                }
            }
        }//Fin Funcion Main

        /// <summary>
        /// Sets opacity, fill colour, font and scaling, then writes one line of text in the open
        /// text block. Errors are logged, reported as RS -1 and rethrown, so the caller stops and
        /// the original PDF is kept.
        /// </summary>
        public static void WriteTextToDocument(BaseFont bf, iTextSharp.text.Rectangle tamPagina, iTextSharp.text.pdf.PdfContentByte over, PdfGState gs, string texto, int Tam_letra, int R, int G, int B, int Ancho_Letra, String debug, string Nombre_Arch_Resp, float X, float Y, float Angulo)
        {
            // Any exception is logged, reported as RS -1 and rethrown to Main's inner catch, which
            // then removes the temporary file.
            try
            {
            
                //------ Escirbe dentro de las paginas del documento la marca de agua.

                Log.debug("Se setean los parametros para el planchado de la marca de agua.", debug, "NO");

                // Applies the shared opacity before any text is drawn on this page.
                over.SetGState(gs);
                over.SetRGBColorFill(R, G, B);
                over.SetTextRenderingMode(PdfContentByte.TEXT_RENDER_MODE_FILL);
                // Font and size must be set in the text object before ShowText or ShowTextAligned.
                over.SetFontAndSize(bf, Tam_letra);

                // Diagonal of the page less margins; for an A4 page of 595 by 842 points it is
                // sqrt(535² + 722²), about 898.6 points.
                float diag = (float)Math.Sqrt(Math.Pow(tamPagina.Height - 120, 2) + Math.Pow(tamPagina.Width - 60, 2));//hipotenusa para sacar el numero de palabras que caben.
                // Scaling in percent that stretches the text to span that diagonal; if the text is
                // 449.3 points wide at this size, numero is 200.
                float numero = 100 * (diag / bf.GetWidthPoint(texto, Tam_letra));

                Log.debug("Se Realizan los calculos para determinar el tamaño del texto de marca de agua de acuerdo al tamaño del mismo.", debug, "NO");

                // Zero is the configured switch between diagonal mode and fixed-scaling mode.
                if (Ancho_Letra == 0) 
                {
                    //------------------- Modo Diagonal --------------------------
                    over.SetHorizontalScaling(numero);
                    // Negative, so the text runs downward from the top left; for A4 it is
                    // -atan(782 / 535), about -0.97 radians (-55.6°). The vertical margin here is
                    // 60, not the 120 used for the length.
                    double alpha = -1 * Math.Atan((tamPagina.Height - 60) / (tamPagina.Width - 60));//Angulo de inclinacion de la marca de agua en modo diagonal.
                    // Rotation matrix for alpha, with the baseline starting 30 points from the
                    // left edge and 60 points below the top.
                    over.SetTextMatrix((float)Math.Cos(alpha), (float)Math.Sin(alpha), (float)(-1 * Math.Sin(alpha)), (float)Math.Cos(alpha), 30, tamPagina.Height - 60);//Posicion de la marca de agua en modo diagonal.
                    over.ShowText(texto);//Se escribe el texto en el documento.
                }
                else 
                {
                    //------------------- Modo Escalado --------------------------
                    over.SetHorizontalScaling(Ancho_Letra);
                    // Centres the text on (X, Y) in page points, rotated by Angulo degrees
                    // counter-clockwise.
                    over.ShowTextAligned(PdfContentByte.ALIGN_CENTER, texto, X, Y, Angulo);//Posicion de la marca de agua en modo Escalado.
                }

            }catch(Exception e)
            {
                Log.debug(e.ToString(),debug,"SI");
                WriteXML_Result(Nombre_Arch_Resp, "-1", e.ToString());
                // Rethrowing keeps Main from deleting the original after a failed page.
                throw;
            }
        }//Fin del metodo WriteTextToDocument

        /// <summary>
        /// Produces &lt;Texto2FondoPDF
        /// RS="..."&gt;&lt;Error&gt;...&lt;/Error&gt;&lt;/Texto2FondoPDF&gt; in UTF-8; each call
        /// replaces the file, so the last call made wins.
        /// </summary>
        public static void WriteXML_Result(string Nombre_Arch_Resp, string RS, string Error)
        {
            //--------------------------------------------- Se generan los archivos xml de respuesta -------------------------------------
            XmlTextWriter writer_Resp = new XmlTextWriter(Nombre_Arch_Resp, System.Text.Encoding.UTF8);

            writer_Resp.Formatting = Formatting.Indented;

            writer_Resp.WriteStartDocument();//Metodo que me crea el Documento <xml version ... />
            writer_Resp.WriteStartElement("Texto2FondoPDF");//Se crea el nodo principal
            writer_Resp.WriteAttributeString("RS", null, RS);
            writer_Resp.WriteElementString("Error", Error);
            writer_Resp.WriteEndElement();
            writer_Resp.WriteEndDocument();
            writer_Resp.Flush();
            writer_Resp.Close();
        }
    }
}
