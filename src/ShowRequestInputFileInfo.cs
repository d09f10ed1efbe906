/*
 * Describes one input file of a show request: its file name, the argument name it maps to, row and
 * column counts, and a name and an integer type code for each column.
 */
using System.Collections.Concurrent;

namespace RENRIVAN.Wellerio.JsonRPC
{
    public class ShowRequestInputFileInfo
    {
        public string filename { get; set; }
        public string fileargname { get; set; }
        public int rownum { get; set; }
        public int colnum { get; set; }
        public string[] colnames { get; set; }
        public int[] coltypes { get; set; }
        /// <summary>
        /// Both arrays are stored by reference without copying, and nothing ties their lengths to
        /// inputColnum, so callers keep them consistent themselves.
        /// </summary>
        public ShowRequestInputFileInfo(string inputFilename, string inputFileArgname,
                                        int inputRownum, int inputColnum, string[] inputColnames, int[] inputColtypes)
        {
            this.filename = inputFilename;
            this.fileargname = inputFileArgname;
            this.rownum = inputRownum;
            this.colnum = inputColnum;
            this.coltypes = inputColtypes;
            this.colnames = inputColnames;
        }
    }
}
