// Stand-in for the array's utility wrappers (VcdbaUtils.dll: VcdbaUtilsWrapper, and the Remote
// Copy utility RcUtilWrapper): each runs its commands against the array stand-in (Array.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using InServStandIn;

namespace VcdbaUtils
{
    [Serializable]
    public class VcdbaUtilsWrapper
    {
        /// <summary>Runs one array command; returns its exit status, errLength = length of its error text.</summary>
        public int ExecCmd2(int trace, string cmd, StringBuilder output, StringBuilder error, string user, string password, ref int errLength)
        {
            string o, e;
            int status = InServArray.Run(cmd, out o, out e);
            output.Append(o);
            error.Append(e);
            errLength = e.Length;
            return status;
        }
    }
}

namespace RcUtilWrap
{
    public enum TraceLogging { DISABLE = 0 }

    /// <summary>
    /// Remote Copy groups as the array lists them (showrcopy). One array stands for both sides, so a
    /// group has the same name from either side; its source vvs, those that hold the replicated data
    /// on the side where the copies are taken, are its secondary vvs.
    /// </summary>
    [Serializable]
    public class RcUtilWrapper
    {
        // group name -> status, and (group, primary, secondary) per pair, as last loaded
        Dictionary<string, string> status;
        List<string[]> pairs;

        public RcUtilWrapper(int trace, string user, string password) { }

        public void ReloadRCGroupInformation()
        {
            string o, e;
            status = new Dictionary<string, string>();
            pairs = new List<string[]>();
            if (InServArray.Run("showrcopy", out o, out e) != 0)
                return;
            string group = null;
            foreach (string line in o.Split('\n').Where(l => l.Trim() != ""))
            {
                string[] t = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (line.StartsWith(" ")) pairs.Add(new[] { group, t[0], t[1] });
                else status[group = t[0]] = t[1];
            }
        }

        List<string[]> Pairs(string group)
        {
            if (pairs == null) ReloadRCGroupInformation();
            return pairs.Where(p => p[0] == group).ToList();
        }

        /// <summary>0 only when the array lists a Remote Copy licence.</summary>
        public int CheckRCLicense()
        {
            string o, e;
            return InServArray.Run("showlicense", out o, out e) == 0 && o.Contains("Remote Copy") ? 0 : 1;
        }

        public bool QuerySourceVvListByRCGroup(string group, ref ArrayList vvList)
        {
            if (Pairs(group).Count == 0 && !status.ContainsKey(group ?? "")) return false;
            foreach (string[] p in Pairs(group)) vvList.Add(p[2]);
            return true;
        }

        /// <summary>
        /// The group holding vv. Side 0 is asked on the primary about one of its vvs; side 1 is asked on
        /// the secondary by remoterun about the primary vv that create -rc sends as -rcvv. Either way
        /// vv is a primary vv of the group.
        /// </summary>
        public bool SearchRCGroupNameByVVMember(string vv, int side, ref string group)
        {
            if (pairs == null) ReloadRCGroupInformation();
            string[] p = pairs.FirstOrDefault(x => x[1] == vv);
            group = p == null ? "" : p[0];
            return p != null;
        }

        /// <summary>True when every vv of the list is a primary vv of the group.</summary>
        public bool ValidateVvBasedVolByRCGroup(string group, ArrayList vvList)
        {
            List<string[]> members = Pairs(group);
            return members.Count > 0 && vvList.Count > 0 && vvList.Cast<string>().All(v => members.Any(p => p[1] == v));
        }

        /// <summary>The group's current status, read from the array now.</summary>
        public bool QueryRCGroupStatus2(string group, int side, ref string groupStatus)
        {
            ReloadRCGroupInformation();
            if (!status.ContainsKey(group ?? "")) return false;
            groupStatus = status[group];
            return true;
        }
    }
}
