/*
 * Holds a single settable path for a zip file.
 */
namespace WelneZo.PLM_Structure
{
    class ZipFiles
    {
        public string FilePath
        {
            get;
            set;
        }
    }
}
