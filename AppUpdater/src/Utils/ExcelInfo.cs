/*
 * Plain holder for three settable strings describing an Excel executable: full path, mapped value
 * and bitness.
 */
namespace Velnera.Utils
{
    public class ExcelInfo
    {
        public string FullPath { get; set; }

        public string Mapped { get; set; }

        public string Bitness { get; set; }
    }
}
