/*
 * Four document kinds of the project: each class's static type string is its key in the
 * PLM_document parameter. Schematic, PCB and fabrication pass index -1, the single entry of their
 * type, while assemblies pass their own index.
 */
namespace WelneZo.PLM_Structure
{
    internal class SchematicCADDoc : ECADDocument
    {
        /// <summary>
        /// The field is static, so setting ECAD_RelType on one instance changes the key used by
        /// every instance of the class.
        /// </summary>
        private static string type = "Electronic/Logical";

        public SchematicCADDoc(ProjectCADDoc prj) : base(prj, -1)
        {
        }

        protected override string Type { get { return type; } set { type = value; } }

        /// <summary>
        /// A plain property, not stored in the project parameter; BaseLineForm sets it.
        /// </summary>
        public bool Overwrite { get; set; }
    }

    internal class PCBCADDoc : ECADDocument
    {
        private static string type = "Electronic/Physical";

        public PCBCADDoc(ProjectCADDoc prj) : base(prj, -1)
        {
        }

        protected override string Type { get { return type; } set { type = value; } }

        public bool Overwrite { get; set; }
    }

    internal class FabricationCADDoc : ECADDocument
    {
        private static string type = "Electronic/Manufacturing";

        public FabricationCADDoc(ProjectCADDoc prj) : base(prj, -1)
        {
        }

        protected override string Type { get { return type; } set { type = value; } }
    }

    /// <summary>
    /// One assembly per variant; assemblies share their type and are told apart by index.
    /// </summary>
    internal class AssemblyCADDoc : ECADDocument
    {
        private static string type = "Electronic/Assembly";

        public AssemblyCADDoc(ProjectCADDoc prj, int index) : base(prj, index)
        {
        }

        protected override string Type { get { return type; } set { type = value; } }

        /// <summary>
        /// Assigned from outside the class; BOMForm and RegisterForm2 reach the assembly's
        /// components and parts through it.
        /// </summary>
        public AssemblyPart AssemblyPart { get; set; }
    }
}
