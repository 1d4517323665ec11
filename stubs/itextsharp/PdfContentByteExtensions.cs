// Stand-in: iTextSharp 5 no se sirve aqui; el programa usa el paquete iTextSharp.LGPLv2.Core, que tiene
// los mismos espacios de nombres y clases. Este ensamblado (itextsharp.dll, el que Main busca en su
// directorio de trabajo) solo agrega el miembro que el port nombra de otra forma.
namespace iTextSharp.text.pdf
{
    public static class PdfContentByteExtensions
    {
        /// <summary>
        /// Hands on to the port's SetRgbColorFill.
        /// </summary>
        public static void SetRGBColorFill(this PdfContentByte over, int R, int G, int B)
        {
            over.SetRgbColorFill(R, G, B);
        }
    }
}
