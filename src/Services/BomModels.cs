/*
 * Data carriers for a BOM. BomRow holds one part line with its count, areas, the ObjectIds behind
 * it and display-ready text properties. BomExportRequest bundles the chosen rows with the export
 * options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren.Services
{
    /// <summary>
    /// BOM 中单条零件的数据模型。
    /// </summary>
    public sealed class BomRow : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Seq = "";
        public string Name = "";
        public string Material = "";
        public string EdgeBand = "";
        public string Spec = "";
        /// <summary>备注。空串 = 缺省，显示为「—」。</summary>
        public string Remark = "";
        /// <summary>
        /// Only this property raises PropertyChanged, and only on an actual change; edits to the
        /// plain fields are not announced to bindings.
        /// </summary>
        public bool IsChecked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
        /// <summary>
        /// Rows start checked.
        /// </summary>
        private bool _checked = true;

        public string SeqText => Show(Seq);
        public string NameText => Show(Name);
        public string MaterialText => Show(Material);
        public string EdgeBandText => Show(EdgeBand);
        public string SpecText => Show(Spec);
        public string CountText => Count.ToString(CultureInfo.InvariantCulture);
        public string AreaOneText => A3(AreaOne);
        public string AreaAllText => A3(AreaAll);
        public string RemarkText => Show(Remark);
        /// <summary>
        /// Blank or whitespace text shows as a dash, and other text is trimmed, so " MDF " shows as
        /// "MDF".
        /// </summary>
        private static string Show(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();

        /// <summary>单件/总面积统一三位小数，不带逗号。</summary>
        public static string A3(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);

        public int Count;
        public double AreaOne;
        public double AreaAll;
        /// <summary>
        /// The list reference is fixed, but whoever builds the row can still add to its contents.
        /// </summary>
        public readonly List<ObjectId> Ids = new List<ObjectId>();
    }

    public sealed class BomExportRequest
    {
        /// <summary>
        /// TotalRows and CheckedRows are plain counts set by the caller; nothing here keeps them in
        /// step with Rows.
        /// </summary>
        public int TotalRows;
        public int CheckedRows;
        public bool DoCadTable;
        public bool DoXlsx;
        public List<BomRow> Rows = new List<BomRow>();
        public string XlsxPath = "";
        public bool CleanOldTable = true;
    }
}
