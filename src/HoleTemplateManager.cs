using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;

namespace Peltaren
{
    /// <summary>
    /// 排孔面板的「模板库」页：常用孔图谱存在 %APPDATA%\Peltaren\HoleViz\hole_templates.json（HoleTemplateStore）。
    /// 载入 = 把模板写进当前排孔面板（Timeline）并切回排孔页；另存 = 把排孔面板当前孔位存成模板（同名覆盖）。
    /// </summary>
    public class HoleTemplateManager : UserControl
    {
        public event Action RequestShowTimelineTab;
        public HoleTimelineDialog Timeline { private get; set; }

        HoleTemplateStore _store = new HoleTemplateStore();
        readonly ListBox _list = new ListBox { MinHeight = 240, Margin = new Thickness(0, 4, 0, 4) };
        readonly TextBox _name = new TextBox { Width = 160, Margin = new Thickness(0, 0, 6, 0) };

        static string StorePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peltaren", "HoleViz", "hole_templates.json");
        }

        public HoleTemplateManager()
        {
            Background = new SolidColorBrush(Color.FromRgb(33, 40, 48));
            Foreground = new SolidColorBrush(Color.FromRgb(230, 237, 243));
            var root = new StackPanel { Margin = new Thickness(8) };
            root.Children.Add(new TextBlock { Text = "常用孔图谱（双击载入到排孔页）", FontWeight = FontWeights.SemiBold });
            root.Children.Add(_list);
            _list.MouseDoubleClick += (s, e) => { if (_list.SelectedItem is string n) LoadByName(n); };
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            bar.Children.Add(_name);
            bar.Children.Add(Btn("另存当前排孔", () => SaveCurrentAsNewTemplate(_name.Text)));
            bar.Children.Add(Btn("载入", () => { if (_list.SelectedItem is string n) LoadByName(n); }));
            bar.Children.Add(Btn("删除", () => Delete(_list.SelectedItem as string)));
            bar.Children.Add(Btn("刷新", RefreshFromDisk));
            root.Children.Add(bar);
            Content = root;
            RefreshFromDisk();
        }

        public IEnumerable<string> AllTemplateNames()
        {
            var names = new List<string>();
            foreach (HoleTemplateData t in _store.Templates) names.Add(t.Name);
            return names;
        }

        /// <summary>把模板载入排孔面板；找不到或没有面板时不动。</summary>
        public void LoadByName(string name)
        {
            HoleTemplateData t = _store.Templates.Find(x => x.Name == name);
            if (t == null || Timeline == null) return;
            Timeline.LoadTemplate(t);
            Timeline.ShowStatus("已载入模板：" + name);
            RequestShowTimelineTab?.Invoke();
        }

        /// <summary>把排孔面板当前孔位存为模板（名字为空或没有面板时返回 false）。</summary>
        public bool SaveCurrentAsNewTemplate(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0 || Timeline == null) return false;
            _store.Templates.RemoveAll(x => x.Name == name);
            _store.Templates.Add(Timeline.ToTemplate(name));
            Write();
            return true;
        }

        public void RefreshFromDisk()
        {
            try { _store = JsonConvert.DeserializeObject<HoleTemplateStore>(File.ReadAllText(StorePath())) ?? new HoleTemplateStore(); }
            catch { _store = new HoleTemplateStore(); }
            Fill();
        }

        void Delete(string name)
        {
            if (name == null) return;
            _store.Templates.RemoveAll(x => x.Name == name);
            Write();
        }

        void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath()));
            File.WriteAllText(StorePath(), JsonConvert.SerializeObject(_store, Formatting.Indented));
            Fill();
            if (Timeline != null) Timeline.RefreshTemplateList(AllTemplateNames());
        }

        void Fill()
        {
            _list.Items.Clear();
            foreach (string n in AllTemplateNames()) _list.Items.Add(n);
        }

        static Button Btn(string text, Action act)
        {
            var b = new Button { Content = text, Height = 26, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (s, e) => { try { act(); } catch { } };
            return b;
        }
    }
}
