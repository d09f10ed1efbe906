/*
 * Holds four request values set once by the constructor: a working directory path, a project name,
 * an icon number and a project path, all exposed as public read-write properties.
 */
using System.Collections.Concurrent;

namespace RENRIVAN.Wellerio.JsonRPC
{
    public class DataCubeRequestInfo
    {
        public string workdirpath { get; set; }
        public string projectname { get; set; }
        public int iconnumber { get; set; }
        public string projectpath { get; set; }

        public DataCubeRequestInfo(string workDirPath, string projectName, int iconNumber, string projectPath)
        {
            this.workdirpath = workDirPath;
            this.projectname = projectName;
            this.iconnumber = iconNumber;
            this.projectpath = projectPath;
        }
    }
}
