// Stand-in for the Windows failover cluster service's automation library (MSClusterLib).
// This machine belongs to no cluster: opening any cluster fails as the real library does when
// the named server is no cluster, with a COMException. The other members are the ones that
// RmsShared.SearchNode reads; with no cluster they hold nothing.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MSClusterLib
{
    public class ClusterClass
    {
        public ClusResourcesClass Resources { get; } = new ClusResourcesClass();

        public void Open(string clusterName)
        {
            // HRESULT_FROM_WIN32(ERROR_CLUSTER_NODE_NOT_FOUND): no node of a cluster answers.
            throw new COMException("The cluster node was not found: " + clusterName + " is not part of a cluster.", unchecked((int)0x800713B2));
        }
    }

    /// <summary>A one-based collection, as the cluster library's collections are.</summary>
    public class ClusCollection<T>
    {
        readonly List<T> _items = new List<T>();
        public int Count { get { return _items.Count; } }
        public T this[object index] { get { return _items[(int)index - 1]; } }
    }

    public class ClusResourcesClass : ClusCollection<ClusResourceClass> { }

    public class ClusPropertiesClass : ClusCollection<ClusPropertyClass> { }

    public class ClusResourceClass
    {
        public string TypeName { get; set; }
        public ClusResourcesClass Dependencies { get; } = new ClusResourcesClass();
        public ClusPropertiesClass PrivateProperties { get; } = new ClusPropertiesClass();
        public ClusNodeClass OwnerNode { get; set; }
    }

    public class ClusNodeClass
    {
        public string Name { get; set; }
    }

    public class ClusPropertyClass
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
