using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>图块卡片（五金图库页的云端图块、「我的图库」页的本地条目）。</summary>
    public class BlockCardViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Spec { get; set; }
        public string FileHash { get; set; }
        public string UpdatedAt { get; set; }
        public string Thumb2dUrl { get; set; }
        public Dictionary<string, string> Thumb2dViews { get; set; }
        public bool Has2d { get; set; }
        public bool Has3d { get; set; }
        public bool CanDownload { get; set; }
        public MyLibraryEntry MyEntry { get; set; }

        private string _footer;
        private bool _footerWarn, _selected, _picked, _multi, _cached2d, _cached3d;
        private ImageSource _thumb;
        private double _thumbSize = 80;

        public string CardFooter { get => _footer; set => Set(ref _footer, value); }
        public bool CardFooterWarn { get => _footerWarn; set => Set(ref _footerWarn, value); }
        public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
        public bool IsPicked { get => _picked; set => Set(ref _picked, value); }
        public bool IsMultiPick { get => _multi; set => Set(ref _multi, value); }
        public bool IsCached2d { get => _cached2d; set => Set(ref _cached2d, value); }
        public bool IsCached3d { get => _cached3d; set => Set(ref _cached3d, value); }
        public ImageSource ThumbImage { get => _thumb; set => Set(ref _thumb, value); }
        /// <summary>缩略图边长，跟着卡片尺寸档走（UpdateCardSize）。</summary>
        public double ThumbSize { get => _thumbSize; private set => Set(ref _thumbSize, value); }

        /// <summary>按卡片尺寸档（small / medium / large）定缩略图边长：卡宽减去边距。</summary>
        public void UpdateCardSize(string mode) => ThumbSize = Math.Max(24, PaletteView.CardItemWidth(mode) - 16);

        /// <summary>从缓存读缩略图（2D 图，没有就取前视图）。onlyIfMissing 时已有图就不重读；缓存里没有则保持原样。</summary>
        public void UpdateThumbImage(CacheService cache, bool onlyIfMissing)
        {
            if (cache == null || (onlyIfMissing && ThumbImage != null)) return;
            string url = Thumb2dUrl;
            if (string.IsNullOrEmpty(url) && Thumb2dViews != null) Thumb2dViews.TryGetValue("F", out url);
            string path = string.IsNullOrEmpty(url) ? null : cache.GetCachedThumbnailPath(url);
            if (path == null || !File.Exists(path)) return;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                bmp.Freeze();
                ThumbImage = bmp;
            }
            catch { }
        }
    }
}
