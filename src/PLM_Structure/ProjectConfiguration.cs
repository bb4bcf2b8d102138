namespace WelneZo.PLM_Structure
{
    /// <summary>
    /// Name, variant and state of one configuration of the design project.
    /// </summary>
    internal class ProjectConfiguration
    {
        public ProjectConfiguration(EDP.IVaultConfiguration config)
        {
            Name = config.DM_Name();
            Variant = config.DM_Variant();
            State = config.DM_State();
        }

        public string Name { get; private set; }
        public string Variant { get; private set; }
        public string State { get; private set; }
    }
}
