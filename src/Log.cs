using System;
using System.IO;
using System.Diagnostics;

namespace Texto2FondoPDF
{
    /// <summary>
    /// Static helper that appends timestamped lines to files under a Logs folder in the current
    /// working directory, not beside the executable.
    /// </summary>
    public class Log
    {
        public Log()
        {
        }

        /******************************************************** Log del Programa ********************************************************/
        public static void debug(string mensaje, string debug, string logs)
        {
            //----------------------------------------------------- Paths para los logs ----------------------------------------------------
            string pathGlobal = System.IO.Directory.GetCurrentDirectory() + "/" + "Logs";

            // CreateDirectory would also succeed on an existing folder; the check only skips the
            // call.
            if (!Directory.Exists(pathGlobal))//Si el directorio donde han de ir los logs no existe
            {
                Directory.CreateDirectory(pathGlobal);
            }

            // The process id on every line lets lines from concurrent runs be told apart in a
            // shared file.
            Process process = Process.GetCurrentProcess();

            //------------------------ Log de depuracion, se coloca si llego el parametro debug con el valor SI ------------------------
            if (debug == "SI")
            {
                DateTime dt = DateTime.Now;
                // Hourly file name, e.g. 2024/03/05_14 becomes 20240305_14, so a new debug file
                // starts each hour.
                String fecha2 = dt.ToString("yyyy/MM/dd_HH"); //El nombre del log de debug se cambia para que sea un log por hora.
                fecha2 = fecha2.Replace("/", "");
                string pathDebug = pathGlobal + "/" + "Texto2FondoPDF" + "_" + fecha2 + ".debug";

                // Appending with StreamWriter already creates a missing file, so this block only
                // touches it early.
                // Every open shares the file for reading and writing, so concurrent runs can
                // append to it at the same moment.
                if (!File.Exists(pathDebug))
                {
                    StreamWriter strw = new StreamWriter(new FileStream(pathDebug, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));//El archivo log se crea 
                    strw.Close();
                }

                // The ff part is hundredths of a second, so lines written within the same
                // hundredth share a timestamp.
                String fecha = dt.ToString("yyyy/MM/dd HH:mm:ss:ff");
                using StreamWriter escritor = new StreamWriter(new FileStream(pathDebug, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                escritor.WriteLine(fecha + " PID:" + process.Id.ToString() + " -> " + mensaje);
                escritor.Close();
            }

            //------------------------------ Log general del programa ------------------------------
            if (logs == "SI")
            {
                // The general log is a single file that is never rotated; the yyyyMMdd date below
                // is built but not used in its name.
                DateTime dt = DateTime.Now;
                String fecha = dt.ToString("yyyyMMdd");
                fecha = fecha.Replace("/", "");
                string pathLogs = pathGlobal + "/" + "Texto2FondoPDF" + ".log";

                if (!File.Exists(pathLogs))
                {
                    StreamWriter strw = new StreamWriter(new FileStream(pathLogs, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));//El archivo log se crea 
                    strw.Close();
                }

                String fecha2 = dt.ToString("yyyy/MM/dd HH:mm:ss:ff");
                using StreamWriter escritor = new StreamWriter(new FileStream(pathLogs, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                escritor.WriteLine(fecha2 + " PID:" + process.Id.ToString() + " -> " + mensaje);
                escritor.Close();
            }

        }//Fin del Metodo debug
    }
}
