/*
 * Plain data holder for a software item's id, name and description, with settable properties and
 * no logic.
 */
namespace PELSARA.EncryptionTool
{
    public class Software
    {
        public Software() { }

        public int SoftwareId { get; set; }
        public string SoftwareName { get; set; }
        public string SoftwareDescription { get; set; }

    }
}
