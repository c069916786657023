using System.Collections.Generic;

namespace QualeTra.Models
{
    public class GroupInfo
    {
        public string Description { get; set; }
        public List<GroupUserInfo> GroupUserInfos { get; set; } = new List<GroupUserInfo>();
    }
}
