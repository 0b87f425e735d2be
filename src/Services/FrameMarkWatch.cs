/*
 * Watches the document manager so each opened or activated drawing's database gets erase and
 * append handlers, and turns those database events into one deferred call on the next application
 * Idle. HookDocumentEvents subscribes to the document events once. AttachActive binds the database
 * that is already active, since the activation events only cover later switches. Bind and Unbind
 * keep _bound as the set of databases carrying the handlers. Object erasures, and appends of
 * entities that FrameFieldMark.IsMarked accepts, go through QueueReconcile. It uses _queued so
 * that any burst of events adds only one Idle handler, and OnIdleOnce removes that handler, clears
 * the flag and calls FrameFieldMark.RaisePlacedDone.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Services
{
    /// <summary>
    /// 图框标记的实时监听器。
    ///
    /// 监听对象：
    ///   ① DocumentManager 的 DocumentActivated / DocumentCreated / DocumentToBeDestroyed——
    ///      切换 / 开图 / 关图时挂载或摘除数据库的 ObjectErased 与 ObjectAppended；
    ///   ② Database.ObjectErased——有实体被删；
    ///   ③ Database.ObjectAppended——新加入的实体带有图框标记。
    ///
    /// 本类只做"门铃"：不动数据库，只把 reconcile 排到下一次 Idle 执行。
    /// </summary>
    public static class FrameMarkWatch
    {
        /// <summary>
        /// Guards HookDocumentEvents so repeated calls add no duplicate document handlers; it is
        /// set only after all three subscriptions succeed.
        /// </summary>
        static bool _hooked;
        /// <summary>
        /// Databases that currently carry OnObjectErased and OnObjectAppended; membership is tested
        /// with List.Contains, so it relies on the Database's own equality.
        /// </summary>
        static readonly List<Database> _bound = new List<Database>();

        // 切换文档 → 绑定当前 Database；文档销毁 → 解绑
        public static void HookDocumentEvents()
        {
            if (_hooked) return;
            try
            {
                var dm = acApp.DocumentManager;
                dm.DocumentActivated        += OnDocumentActivated;
                dm.DocumentCreated          += OnDocumentCreated;
                dm.DocumentToBeDestroyed    += OnDocumentToBeDestroyed;
                _hooked = true;
            }
            catch { }
        }

        // 绑定当前激活文档的 Database
        public static void AttachActive()
        {
            // Stays null when there is no active document or the lookup throws, and Bind then
            // returns without doing anything.
            Database db = null;
            try
            {
                var doc = acApp.DocumentManager.MdiActiveDocument;
                if (doc != null) db = doc.Database;
            }
            catch { }
            Bind(db);
        }

        static void OnDocumentActivated(object s, DocumentCollectionEventArgs e)
        {
            try { if (e != null && e.Document != null) Bind(e.Document.Database); }
            catch { }
        }

        static void OnDocumentCreated(object s, DocumentCollectionEventArgs e)
        {
            try { if (e != null && e.Document != null) Bind(e.Document.Database); }
            catch { }
        }

        static void OnDocumentToBeDestroyed(object s, DocumentCollectionEventArgs e)
        {
            try { if (e == null || e.Document == null) return; Unbind(e.Document.Database); }
            catch { }
        }

        static void Bind(Database db)
        {
            if (db == null) return;
            try
            {
                // Creating a document and then activating it both call Bind for the same database,
                // so this check is what stops it getting a second pair of handlers.
                if (_bound.Contains(db)) return;
                db.ObjectErased    += OnObjectErased;
                db.ObjectAppended  += OnObjectAppended;
                _bound.Add(db);
            }
            catch { }
        }

        static void Unbind(Database db)
        {
            if (db == null) return;
            try
            {
                if (!_bound.Contains(db)) return;
                // Each removal is wrapped on its own, so a failure removing one handler still lets
                // the other be removed and the database leave _bound.
                try { db.ObjectErased   -= OnObjectErased;   } catch { }
                try { db.ObjectAppended -= OnObjectAppended; } catch { }
                _bound.Remove(db);
            }
            catch { }
        }

        // 有实体被删——不动数据库，只请求下一次 Idle 做 reconcile.
        static void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            // Unlike OnObjectAppended, the erased object is not inspected: every erasure in a
            // bound database requests the deferred call.
            try { QueueReconcile(); }
            catch { }
        }

        // 实体新进数据库——带图框标记的才请求 reconcile.
        static void OnObjectAppended(object sender, ObjectEventArgs e)
        {
            try
            {
                Entity ent = e == null ? null : e.DBObject as Entity;
                // Non-entity objects such as dictionary entries or table records stop here, as do
                // unmarked entities on the next line, without queueing anything.
                if (ent == null) return;
                if (!FrameFieldMark.IsMarked(ent)) return;
                QueueReconcile();
            }
            catch { }
        }

        // 已排队等 Idle 的标志
        static bool _queued;

        // 挂一次 Idle，把 reconcile 推到下一轮 Idle 执行
        static void QueueReconcile()
        {
            // Example: erasing 50 entities in one command raises 50 ObjectErased events, but only
            // the first adds the Idle handler; the other 49 return here until OnIdleOnce clears
            // the flag.
            if (_queued) return;
            try { acApp.Idle += OnIdleOnce; _queued = true; }
            catch { }
        }

        // 执行一次后摘掉 Idle
        static void OnIdleOnce(object sender, EventArgs e)
        {
            // The handler is removed and the flag cleared before RaisePlacedDone runs, so an event
            // raised during that call queues a fresh Idle run instead of being swallowed.
            try { acApp.Idle -= OnIdleOnce; } catch { }
            _queued = false;
            FrameFieldMark.RaisePlacedDone();
        }
    }
}
