using System.Collections.Generic;

namespace WelneZo.PLM_Structure
{
    /// <summary>
    /// The Part of one assembly, kept in the project's PLM_bom parameter by its index, with the
    /// design's components keyed by their part number.
    /// </summary>
    internal class AssemblyPart : ProjectLinkedItem
    {
        private static string type = "Assembly";

        public Dictionary<string, List<ComponentPart>> ComponentPartDic = new Dictionary<string, List<ComponentPart>>();

        public AssemblyPart(ProjectCADDoc prj, int index) : base(prj, "PLM_bom", index, "Part")
        {
        }

        protected override string Type { get { return type; } set { type = value; } }

        public bool HasSamePLMCompCount { get; set; }
        public BareBoardPart BareBoardPart { get; set; }
        public SchematicPart SchematicPart { get; set; }
    }

    /// <summary>
    /// The bare board Part, shared by every assembly, kept in the project's PLM_bom parameter.
    /// </summary>
    internal class BareBoardPart : ProjectLinkedItem
    {
        private static string type = "Bare board";

        public BareBoardPart(ProjectCADDoc prj) : base(prj, "PLM_bom", -1, "Part")
        {
        }

        protected override string Type { get { return type; } set { type = value; } }
    }
}
