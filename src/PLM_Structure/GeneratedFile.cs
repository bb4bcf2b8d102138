/*
 * Describes one generated output file: its path, output name and description, variant, kind and an
 * item GUID, all plain settable strings with no checks.
 */
namespace WelneZo.PLM_Structure
{
    class GeneratedFile
    {
        public string FilePath
        {
            get;
            set;
        }

        public string OutputName
        {
            get;
            set;
        }

        public string OutputDescription
        {
            get;
            set;
        }

        public string VariantName
        {
            get;
            set;
        }

        public string Kind
        {
            get;
            set;
        }

        public string ItemGUID
        {
            get;
            set;
        }
    }
}
