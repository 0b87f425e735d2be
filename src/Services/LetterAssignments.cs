/*
 * Keeps one set of letter map and count tables for each open drawing, and points the static Map,
 * ExpectedCount and CurrentCount properties at the set for the active document. HookDocumentEvents
 * must be called so that activation switches sets and a destroyed document's set is dropped;
 * EnsureBoundToActiveDocument binds the document that is already active. LabelHeight and
 * AutoLabelEnabled are shared by all drawings.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Services
{
    /// <summary>
    /// 五金字母分配（基础编码 → 字母）与数量表。每张图纸一套，跟着活动文档切换；
    /// 标签字号与自动标注开关是全局的（来自偏好/预设）。
    /// </summary>
    public static class LetterAssignments
    {
        class Tables
        {
            public readonly Dictionary<string, string> Map = new Dictionary<string, string>();
            public readonly Dictionary<string, int> ExpectedCount = new Dictionary<string, int>();
            public readonly Dictionary<string, int> CurrentCount = new Dictionary<string, int>();
        }

        static readonly Dictionary<Document, Tables> _byDoc = new Dictionary<Document, Tables>();
        /// <summary>
        /// Edits made before any binding go into this unbound set and are not carried into any
        /// document's set.
        /// </summary>
        static Tables _cur = new Tables();   // 还没绑定图纸时用的空表
        static bool _hooked;

        public static Dictionary<string, string> Map => _cur.Map;
        public static Dictionary<string, int> ExpectedCount => _cur.ExpectedCount;
        public static Dictionary<string, int> CurrentCount => _cur.CurrentCount;

        public static double LabelHeight = 25.0;
        public static bool AutoLabelEnabled;

        // 切换文档 → 换成那张图的表；文档销毁 → 丢掉它的表
        public static void HookDocumentEvents()
        {
            // The flag keeps repeated calls from adding the handlers twice.
            if (_hooked) return;
            var dm = acApp.DocumentManager;
            dm.DocumentActivated += (s, e) => { if (e != null) Bind(e.Document); };
            dm.DocumentToBeDestroyed += (s, e) =>
            {
                if (e == null || e.Document == null || !_byDoc.TryGetValue(e.Document, out var t)) return;
                _byDoc.Remove(e.Document);
                // When the destroyed document held the current set, an empty set replaces it until
                // the next activation.
                if (_cur == t) _cur = new Tables();
            };
            _hooked = true;
        }

        public static void EnsureBoundToActiveDocument()
        {
            Bind(acApp.DocumentManager.MdiActiveDocument);
        }

        static void Bind(Document doc)
        {
            if (doc == null) return;
            // The first binding for a document creates its empty set; later bindings reuse it.
            if (!_byDoc.TryGetValue(doc, out var t)) _byDoc[doc] = t = new Tables();
            _cur = t;
        }
    }
}
