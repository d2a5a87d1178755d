namespace PELSARA.EncryptionTool
{
    public class User
    {
        public string UserId { get; set; }
        public string UserEmail { get; set; }
        public string UserPrefix { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        public string UserTitle { get; set; }
        public string UserOrganization { get; set; }
        public string UserDateOfBirth { get; set; }
        public string UserPasswordHash { get; set; }
        public string UserPasswordSalt { get; set; }
    }
}
