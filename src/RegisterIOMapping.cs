namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    using PELTELOR.ElreVia.DeviceObject;

    /// <summary>
    /// Mapping Information for one register.
    /// </summary>
    internal class RegisterIOMapping
    {
        /// <summary>
        /// Per-register mapping data; registerMapping and bitMapping are both indexed by mapped
        /// word.
        /// </summary>
        internal int bitSize;
        internal IIoMapping mapping;
        internal int registerCount = 0;
        internal IIoMapping[] registerMapping; // Mapping on word level
        internal IIoMapping[,] bitMapping; // Mapping on bit level (mapped word, mapped bit)
    }
}
