/*
 * Holds a block's stored preview: normalized 2D strokes as integer x,y pairs, an optional base64
 * PNG thumbnail and text fields, all serialized with Newtonsoft.Json. The decoded Bitmap and the
 * Has* flags are marked JsonIgnore and are computed from the stored fields when read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using Newtonsoft.Json;

namespace Peltaren.Services
{
    /// <summary>
    /// 一个图块的「样子」—— 持久化形态。<br/>
    /// </summary>
    public sealed class MyLibPreview
    {
        [JsonIgnore]
        private Bitmap _bmp;

        /// <summary>归一化后的 2D 矢量线条（每条是 x,y 成对的整数）。</summary>
        public List<int[]> Strokes { get; set; }

        /// <summary>
        /// 缓存的缩略图 PNG（base64）。<br/>
        /// 旧库里没有这个字段 → null。
        /// </summary>
        public string IconPng { get; set; }

        /// <summary>来源说明。</summary>
        public string Source { get; set; }
        public string Note { get; set; }

        /// <summary>把缩略图 PNG（base64）解成一张 Bitmap（只解一次，之后复用）。</summary>
        [JsonIgnore]
        public Bitmap Icon
        {
            get
            {
                // The icon is decoded on first read; a failed decode leaves _bmp null, so every
                // later read tries the decode again.
                if (_bmp == null && !string.IsNullOrEmpty(IconPng))
                {
                    try
                    {
                        using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(IconPng)))
                        using (Bitmap raw = new Bitmap(ms))
                        {
                            // A GDI+ Bitmap made from a stream needs that stream to stay open, so
                            // the copy lets both the stream and raw be disposed.
                            _bmp = new Bitmap(raw); // 复制一份脱离 stream
                        }
                    }
                    catch
                    {
                        _bmp = null;
                    }
                }
                return _bmp;
            }
        }

        [JsonIgnore]
        public bool HasVector
        {
            get { return Strokes != null && Strokes.Count > 0; }
        }

        [JsonIgnore]
        public bool HasAny
        {
            // HasAny checks only the IconPng string, so a value that cannot be decoded still
            // counts as present.
            get { return HasVector || !string.IsNullOrEmpty(IconPng); }
        }
    }
}
