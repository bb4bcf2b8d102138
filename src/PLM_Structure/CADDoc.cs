/*
 * Declares the links from a CAD document to its related ECAD item, type, configuration, variant
 * and project configuration.
 */
using DXP;

namespace WelneZo.PLM_Structure {
    internal interface CADDoc
    {

        string ECAD_RelItemConfigId { get; set; }
        string ECAD_RelType { get; set; }
        string ECAD_RelConfig { get; set; }
        string ECAD_RelVariant { get; set; }

        ProjectConfiguration ECAD_RelatedProjectConfig { get; set; }
    }
}
