/*
 * Creates multileader styles and places single-leader multileaders with MText labels in a block
 * table record. EnsureStyle returns the id of an existing user style unchanged, or else makes sure
 * one of the plugin's two own styles exists and reconfigures it from the given text height and
 * text style. Add builds the leader and positions its text so the leader's inner vertex lands on
 * the requested elbow. It appends the leader only if that placement checks out. Both methods work
 * inside the caller's transaction and report failure as a null id or false.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    public static class MLeaderUtil
    {
        public const string StyleName = "LORVITOR LEADER";
        public const string PackStyleName = "LORVITOR PACK LEADER";
        private const double LandingGapK = 0.4;
        private const double TextLiftK = 1.2;

        /// <summary>
        /// Same as passing a null style name, which selects the plugin's default leader style.
        /// </summary>
        public static ObjectId EnsureStyle(Database db, Transaction tr, double th, ObjectId cn)
        {
            return EnsureStyle(db, tr, th, cn, null);
        }

        /// <summary>
        /// Any non-empty name other than the two own names counts as a user style. The own styles
        /// are rewritten on every call, so the last th and cn passed take effect. For example, th
        /// 2.5 gives arrow size 1.75 (0 for the pack style), dogleg length 2.25 and text height
        /// 2.5.
        /// </summary>
        public static ObjectId EnsureStyle(Database db, Transaction tr, double th, ObjectId cn,
                                           string styleName)
        {
            bool isPack = string.Equals(styleName, PackStyleName, StringComparison.OrdinalIgnoreCase);
            bool isUser = !string.IsNullOrEmpty(styleName)
                          && !string.Equals(styleName, StyleName, StringComparison.OrdinalIgnoreCase)
                          && !isPack;
            string name = isPack ? PackStyleName : (isUser ? styleName : StyleName);
            try
            {
                DBDictionary msd = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
                ObjectId id = ObjectId.Null;
                // An existing user style is returned without changes. A missing user style gives a
                // null id rather than being created.
                if (msd.Contains(name)) { id = msd.GetAt(name); if (isUser) { return id; } }
                else
                {
                    if (isUser) { return ObjectId.Null; }
                    MLeaderStyle probe = new MLeaderStyle();
                    try { probe.Name = name; } catch { }
                    // Tries posting the new style through the API first. If that leaves no id, it
                    // adds the style to the dictionary directly and registers it with the
                    // transaction.
                    try { id = probe.PostMLeaderStyleToDb(db, name); } catch { }
                    if (id.IsNull) { try { msd.UpgradeOpen(); id = msd.SetAt(name, probe); tr.AddNewlyCreatedDBObject(probe, true); } catch { } }
                }
                if (id.IsNull) { return ObjectId.Null; }

                MLeaderStyle st = tr.GetObject(id, OpenMode.ForWrite) as MLeaderStyle;
                if (st == null) { return ObjectId.Null; }
                try { st.ArrowSize = isPack ? 0.0 : th * 0.7; } catch { }
                try { st.DoglegLength = th * 0.9; } catch { }
                try { st.TextHeight = th; } catch { }
                try { if (!cn.IsNull) { st.TextStyleId = cn; } } catch { }
                try { st.LeaderLineType = LeaderType.StraightLeader; } catch { }
                try { st.ContentType = ContentType.MTextContent; } catch { }
                try { st.TextAttachmentType = TextAttachmentType.AttachmentMiddleOfBottom; } catch { }
                try { st.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal; } catch { }
                try { st.EnableDogleg = true; } catch { }
                try { st.EnableLanding = false; } catch { }
                try { st.ExtendLeaderToText = true; } catch { }
                try
                {
                    st.Annotative = AnnotativeStates.True;
                }
                catch
                {
                }
                try
                {
                    // Colours are set only when configured as explicit; ByLayer leaves the style's
                    // existing colour.
                    short lc = LorvitorStyles.CfgLeaderColor();
                    if (lc != LorvitorStyles.AciByLayer) { try { st.LeaderLineColor = LorvitorStyles.MakeAciColor(lc); } catch { } }
                }
                catch { }
                try
                {
                    short tc = LorvitorStyles.CfgLeaderTextColor();
                    if (tc != LorvitorStyles.AciByLayer) { try { st.TextColor = LorvitorStyles.MakeAciColor(tc); } catch { } }
                }
                catch { }
                return id;
            }
            catch { return ObjectId.Null; }
        }

        /// <summary>
        /// Returns false without appending when the label, text location or leader line cannot be
        /// set, or when the inner vertex ends up more than th from elbowPt on either axis. Failures
        /// in setting the layer, linetype or style properties are ignored.
        /// </summary>
        public static bool Add(BlockTableRecord btr, Transaction tr, Database db,
                               ObjectId styleId, Point2d arrowPt, Point2d elbowPt,
                               bool textRight, double doglegLen, string label,
                               double th, ObjectId layer, ObjectId cn)
        {
            try
            {
                MLeader ml = new MLeader();
                try { ml.SetDatabaseDefaults(db); } catch { }
                if (!styleId.IsNull) { try { ml.MLeaderStyle = styleId; } catch { } }
                try { ml.ContentType = ContentType.MTextContent; } catch { }
                try { ml.TextAttachmentType = TextAttachmentType.AttachmentMiddleOfBottom; } catch { }
                try { ml.LeaderLineType = LeaderType.StraightLeader; } catch { }
                try { ml.EnableAnnotationScale = false; } catch { }
                try { ml.EnableDogleg = true; } catch { }
                try { ml.DoglegLength = doglegLen; } catch { }
                try
                {
                    string ltn = LorvitorStyles.CfgLeaderLinetype();
                    if (!LorvitorStyles.IsByLayerName(ltn))
                    {
                        ObjectId ltid = LorvitorStyles.LinetypeIdOrNull(db, tr, ltn);
                        if (!ltid.IsNull) { try { ml.LinetypeId = ltid; } catch { } }
                    }
                }
                catch { }

                MText mt = new MText();
                try { mt.SetDatabaseDefaults(db); } catch { }
                mt.Contents = label;
                mt.TextHeight = th;
                if (!cn.IsNull) { try { mt.TextStyleId = cn; } catch { } }
                // Runs after the explicit text style is set, so the configured text colour and
                // linetype are applied on top of it.
                LorvitorStyles.ApplyTextStyle(db, tr, mt);
                try { ml.MText = mt; }
                catch { return false; }

                Point3d arrow = new Point3d(arrowPt.X, arrowPt.Y, 0.0);
                double s = textRight ? 1.0 : -1.0;
                // Example: elbow (100, 50), textRight, doglegLen 2.5 and th 3.5 give a desired
                // text point of (102.9, 54.2). With textRight false, X becomes 100 − 2.9 = 97.1.
                Point3d desired = new Point3d(elbowPt.X + s * (doglegLen + LandingGapK), elbowPt.Y + TextLiftK * th, 0.0);
                try { ml.TextLocation = desired; }
                catch { return false; }
                int idx = 0;
                try { idx = ml.AddLeaderLine(arrow); }
                catch { return false; }
                try
                {
                    // The shift assumes the inner vertex moves together with the text, and the
                    // check below confirms it. For example, an inner vertex at (98.6, 50.7) moves
                    // the text by (1.4, −0.7) to (104.3, 53.5).
                    Point3d inner = ml.GetLastVertex(idx);
                    double dx = elbowPt.X - inner.X, dy = elbowPt.Y - inner.Y;
                    if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
                    {
                        ml.TextLocation = new Point3d(desired.X + dx, desired.Y + dy, 0.0);
                    }
                }
                catch { return false; }
                try
                {
                    Point3d innerChk = ml.GetLastVertex(idx);
                    // The tolerance scales with text height: with th 3.5, an inner vertex 4 units
                    // off in X rejects the leader.
                    if (Math.Abs(innerChk.X - elbowPt.X) > th || Math.Abs(innerChk.Y - elbowPt.Y) > th) { return false; }
                }
                catch { return false; }
                try { ml.LayerId = layer; } catch { }
                // Only reached after the placement check passes.
                btr.AppendEntity(ml);
                tr.AddNewlyCreatedDBObject(ml, true);
                return true;
            }
            catch { return false; }
        }
    }
}
