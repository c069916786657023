namespace QualeTra.Models
{
    // A member of a group: DataID = the user's Oid.
    public class GroupUserInfo
    {
        public string DataID { get; set; }
    }
}
