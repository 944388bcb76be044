namespace FtdiCommunication
{
    /// <summary> The user (and group) whose process holds the USB master. </summary>
    public class MasterUser
    {
        public MasterUser(string userGroup, string userName)
        {
            UserGroup = userGroup;
            UserName = userName;
        }

        public string UserGroup { get; }

        public string UserName { get; }
    }
}
