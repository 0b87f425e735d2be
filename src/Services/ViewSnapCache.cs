/*
 * Keeps, per process, the group snapshots registered for one Database at a time, together with the
 * number of the group registered last. Put resets the cache when a different Database arrives,
 * replaces the entry for its group and marks that group as last. TryGetLast, CountOf and Describe
 * report nothing when the given Database is not the tracked one. Drop clears only for the tracked
 * Database, and Clear resets everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 本次 AutoCAD 会话内、**当前这张**图纸里，**上一次视口出图命令生成的**每组内存快照缓存
    /// （`ViewMarker.GroupSnap`）。
    ///
    /// 绑定 **Database 引用**；换了图纸即清空。
    /// </summary>
    internal static class ViewSnapCache
    {
        /// <summary>
        /// Held weakly, so the cache does not by itself keep the Database reachable. Once the
        /// Database has been collected, every lookup treats the cache as empty.
        /// </summary>
        private static System.WeakReference? _dbRef;

        /// <summary>缓存条目。</summary>
        internal class Entry
        {
            /// <summary>
            /// Stores Put's arguments as given, keyed by Snap's group number.
            /// </summary>
            public int Group;
            public ViewMarker.GroupSnap Snap = null!;
            public Vector3d? MainDir;
            public bool SkipInfo;
            public bool HasFrame;
            public double Th;
        }
        private static readonly Dictionary<int, Entry> _byGroup = new();
        /// <summary>
        /// -1 means no group has been registered for the tracked Database.
        /// </summary>
        private static int _lastGroup = -1;

        private static void SyncDatabase(Database db)
        {
            var dr = _dbRef;
            // Databases are compared by reference. A different or collected Database wipes every
            // entry before the new one is tracked.
            if (dr != null && dr.IsAlive && dr.Target == db) return;
            _byGroup.Clear();
            _lastGroup = -1;
            _dbRef = new System.WeakReference(db);
        }

        /// <summary>出图成功后登记；同组旧条目被替换，并记为最近一组。</summary>
        public static void Put(Database db, ViewMarker.GroupSnap g, Vector3d? mainDir, bool skipInfo, double th, bool hasFrame)
        {
            // Null arguments are ignored, and the cache is left untouched.
            if (db == null || g == null) return;
            try
            {
                SyncDatabase(db);

                var e = new Entry
                {
                    Group = g.Group,
                    Snap = g,
                    MainDir = mainDir,
                    SkipInfo = skipInfo,
                    HasFrame = hasFrame,
                    Th = th
                };
                _byGroup[g.Group] = e;
                // The most recent Put becomes "last" even if its group number is lower than
                // earlier ones.
                _lastGroup = g.Group;
            }
            catch { }
        }

        /// <summary>在**当前图纸**没有缓存时返回 false。</summary>
        public static bool TryGetLast(Database db, out Entry? e)
        {
            e = null;
            if (db == null) return false;
            try
            {
                var dr = _dbRef;
                // Reading with a different Database returns false without clearing; only Put
                // switches Databases.
                if (dr == null || !dr.IsAlive || dr.Target != db) return false;
                if (_lastGroup < 0) return false;
                if (!_byGroup.TryGetValue(_lastGroup, out e))
                    return false;
                return e != null && e.Snap != null;
            }
            catch { e = null; return false; }
        }

        /// <summary>
        /// Counts every cached group, not only the last one.
        /// </summary>
        public static int CountOf(Database db)
        {
            var dr = _dbRef;
            if (dr == null || !dr.IsAlive || dr.Target != db) return 0;
            return _byGroup.Count;
        }

        public static string Describe(Database db)
        {
            var n = CountOf(db);
            if (n <= 0)
                return "无内存快照（本图纸还没出过三视图，或出图是在换图纸之前）";
            // Names the group that TryGetLast would return.
            return "内存快照 " + n.ToString(CultureInfo.InvariantCulture) + " 组，本次用 G" + _lastGroup.ToString(CultureInfo.InvariantCulture) + "（含线稿块，落位精度与出图时一致）";
        }

        /// <summary>只清 **本 Database 的** 缓存。</summary>
        public static void Drop(Database db)
        {
            try
            {
                var dr = _dbRef;
                // Drop does nothing when the given Database is not the tracked one.
                if (dr != null && dr.IsAlive && dr.Target == db)
                    Clear();
            }
            catch { }
        }

        public static void Clear()
        {
            try { _byGroup.Clear(); } catch { }
            _lastGroup = -1;
            // Forgetting the reference means the next Put starts tracking afresh.
            _dbRef = null;
        }
    }
}
