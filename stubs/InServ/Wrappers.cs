// Skeleton: filled in by the storage-array stand-in issue.
using System;
using System.Collections;
using System.Text;

namespace VcdbaUtils
{
    [Serializable]
    public class VcdbaUtilsWrapper
    {
        public int ExecCmd2(int trace, string cmd, StringBuilder output, StringBuilder error, string user, string password, ref int errLength)
        {
            throw new NotImplementedException();
        }
    }
}

namespace RcUtilWrap
{
    public enum TraceLogging { DISABLE = 0, ENABLE = 1 }

    [Serializable]
    public class RcUtilWrapper
    {
        public RcUtilWrapper(int trace, string user, string password) { }
        public void ReloadRCGroupInformation() { throw new NotImplementedException(); }
        public int CheckRCLicense() { throw new NotImplementedException(); }
        public bool QuerySourceVvListByRCGroup(string group, ref ArrayList vvList) { throw new NotImplementedException(); }
        public bool SearchRCGroupNameByVVMember(string vv, int side, ref string group) { throw new NotImplementedException(); }
        public bool ValidateVvBasedVolByRCGroup(string group, ArrayList vvList) { throw new NotImplementedException(); }
        public bool QueryRCGroupStatus2(string group, int side, ref string status) { throw new NotImplementedException(); }
    }
}
