/*
 * Holds a design file's path and kind as plain settable strings.
 */
namespace WelneZo.PLM_Structure
{
    class ECADFile
    {
        public string FilePath
        {
            get;
            set;
        }

        public string Kind
        {
            get;
            set;
        }
    }
}
