/*
 * Holds the attributes of one file entry from the downloaded version XML as plain get/set
 * properties with no validation. Program.ConvertToList creates one instance per child element of
 * the matching product node.
 */
using System;

namespace CyteTia
{
    public class DownloadFile
    {
        private string name;
        private string version;
        private string relativePath;
        private string path;
        private string method;
        /// <summary>
        /// Declared long, but ConvertToList fills it through Convert.ToInt32, so a Size attribute
        /// outside int range throws there and Main exits.
        /// </summary>
        private long size;
        private bool flag;
        /// <summary>
        /// Starts as true, so a new entry counts as updatable until a caller clears it.
        /// </summary>
        private bool canUpdate = true;

        public DownloadFile()
        {

        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        public string RelativePath
        {
            get { return relativePath; }
            set { relativePath = value; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public string Method
        {
            get { return method; }
            set { method = value; }
        }

        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        public bool CanUpdate
        {
            get { return canUpdate; }
            set { canUpdate = value; }
        }

        public bool Flag
        {
            get { return flag; }
            set { flag = value; }
        }
    }
}
