/*
 * Plain data classes for a directory user, a group and a user's password settings. Values are set
 * through public properties, and nothing here validates or fills them.
 */
namespace MOCommunicator
{
    public class GraphUserModel
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string MailNickname { get; set; }
        public string UserPrincipalName { get; set; }
        public string? Mail { get; set; }
        public string? MobilePhone { get; set; }

        public string? JobTitle { get; set; }
        public string? Department { get; set; }
        public string? OfficeLocation { get; set; }

        public bool? AccountEnabled { get; set; }
        public PasswordProfileModel PasswordProfile { get; set; }
    }

    public class GroupDetail
    {
        public string? Id { get; set; }
        public string DisplayName { get; set; }


    }
    /// <summary>
    /// Carried by GraphUserModel.PasswordProfile. Password is nullable, so a profile may hold only
    /// the sign-in change flag.
    /// </summary>
    public class PasswordProfileModel
    {
        public bool ForceChangePasswordNextSignIn { get; set; }
        public string? Password { get; set; }
    }
}
