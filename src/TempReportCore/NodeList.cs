using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using TempReport.API;

namespace TempReportCore
{
    /// <summary>
    /// Enumerates nodes by the serial list read from the database, creating each RFNode on first
    /// use and caching it.
    /// </summary>
    public class NodeList : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            // foreach holds the list it started with, so a concurrent Refresh does not change this
            // enumeration.
            foreach (int a in Numbers)
            {
                yield return Get(a);
            }
        }
        /// <summary>
        /// Checks if the Node exists in the list.
        /// </summary>
        /// <param name="nodeSerial"></param>
        /// <returns></returns>
        public bool isInTheList(int nodeSerial)
        {
            return (Numbers.Contains(nodeSerial));
        }
        /// <summary>
        /// Get RFNode object from cache or from database.
        /// </summary>
        /// <param name="nodeSerial"></param>
        /// <returns></returns>
        public RFNode Get(int nodeSerial)
        {
            RFNode node = null;
            // The lock makes check-and-insert atomic, so concurrent callers get the same instance
            // for a serial. Serials not in the list are still created and cached.
            lock (GetEnumeratorLocker)
            {
                if (rfnodes.ContainsKey(nodeSerial))
                {
                    node = rfnodes[nodeSerial];
                }
                else
                {
                    node = new RFNode(nodeSerial);
                    rfnodes[nodeSerial] = node;
                }
            return node; }
        }
        /// <summary>
        /// Checks if there is any node in the list.
        /// </summary>
        /// <returns></returns>
        public bool IsEmpty()
        {          
            // Only the first Get runs, and it creates and caches the first node as a side effect.
            return (!GetEnumerator().MoveNext());            
        }
        /// <summary>
        /// Returns the state only after you create an instance or call Refresh();
        /// </summary>
        /// <returns></returns>
        public bool IsChanged()
        {
            // Read-and-clear: only the first caller after construction or Refresh sees true.
            bool changed = _IsChanged;
            _IsChanged = false;
            return changed;
        }
        /// <summary>
        /// To refresh the list from the database and to clear the cache.
        /// </summary>
        public void Refresh()
        {            
            Numbers = TempReport.API.PlugIns.Database.GetAllNodes();
            // Cached nodes are discarded, so Get builds new RFNode objects from the next call
            // onward.
            rfnodes = new Dictionary<int, RFNode>();//Clear cache
            _IsChanged = true;
        }

        private List<int> Numbers = TempReport.API.PlugIns.Database.GetAllNodes();
        private Dictionary<int, RFNode> rfnodes = new Dictionary<int, RFNode>();//Cache
        private object GetEnumeratorLocker=new object();
        public bool _IsChanged = true;
    }
}
