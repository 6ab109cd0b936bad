// Stand-in for TextMeshPro: text components holding their settings; the text info (characters laid out plainly
// in lines, and the <link=...> ranges) is computed from the text.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text components here only hold their settings, and the text info is rebuilt lazily after the
    /// text changes, using a fixed-width layout in place of TextMeshPro's glyph metrics.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index, lineNumber;
        public bool isVisible;
        public float ascender, descender;
        public Vector3 topLeft, topRight, bottomLeft, bottomRight;
    }

    public struct TMP_LinkInfo
    {
        public int linkIdFirstCharacterIndex, linkIdLength, linkTextfirstCharacterIndex, linkTextLength;
        internal string _id;
        public string GetLinkID() => _id ?? "";
    }

    public class TMP_TextInfo
    {
        public int characterCount, linkCount, lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tag = new("<(/?)([a-zA-Z#]+)(?:=\"?([^\">]*)\"?)?[^>]*>");
        private string _text = "";
        [NonSerialized] private TMP_TextInfo _info;
        [NonSerialized] private bool _stale = true;
        public virtual string text { get => _text; set { _text = value ?? ""; _stale = true; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode is TextWrappingModes.Normal or TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        private float Advance => fontSize * 0.5f;
        private float LineHeight => fontSize * 1.2f;
        /// <summary>
        /// Width here is the character count of the longest tag-stripped line times half the font
        /// size, not a measured glyph width as in TextMeshPro.
        /// </summary>
        public float preferredWidth { get { float w = 0f; foreach (var l in Visible().Split('\n')) w = Mathf.Max(w, l.Length * Advance); return w; } }
        private string Visible() => richText ? Tag.Replace(_text, "") : _text;

        public TMP_TextInfo textInfo { get { if (_stale) ForceMeshUpdate(); return _info; } }
        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        public void ForceMeshUpdate(bool ignoreActiveState) => ForceMeshUpdate(ignoreActiveState, false);
        // Characters advance half an em each from the rect's top-left; '\n' starts a new line.
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            // Alignment, wrapping, overflow and both arguments are ignored, and any tag the
            // pattern matches is dropped from the laid-out characters, whereas TextMeshPro shows
            // tags it does not know as text.
            var info = new TMP_TextInfo();
            var chars = new List<TMP_CharacterInfo>();
            var links = new List<TMP_LinkInfo>();
            var r = rectTransform ? rectTransform.rect : new Rect(0, 0, 0, 0);
            int line = 0, col = 0, pos = 0;
            var open = new Stack<TMP_LinkInfo>();
            void Chars(string s)
            {
                foreach (char ch in s)
                {
                    if (ch == '\n') { line++; col = 0; continue; }
                    float top = r.yMax - line * LineHeight, left = r.xMin + col * Advance;
                    chars.Add(new TMP_CharacterInfo
                    {
                        character = ch, index = chars.Count, lineNumber = line, isVisible = !char.IsWhiteSpace(ch),
                        ascender = top, descender = top - LineHeight,
                        topLeft = new Vector3(left, top), topRight = new Vector3(left + Advance, top),
                        bottomLeft = new Vector3(left, top - LineHeight), bottomRight = new Vector3(left + Advance, top - LineHeight),
                    });
                    col++;
                }
            }
            if (richText)
            {
                foreach (Match m in Tag.Matches(_text))
                {
                    Chars(_text.Substring(pos, m.Index - pos));
                    pos = m.Index + m.Length;
                    if (!m.Groups[2].Value.Equals("link", StringComparison.OrdinalIgnoreCase)) continue;
                    if (m.Groups[1].Value == "")
                    {
                        string id = m.Groups[3].Value;
                        open.Push(new TMP_LinkInfo { _id = id, linkIdFirstCharacterIndex = m.Index + 6, linkIdLength = id.Length, linkTextfirstCharacterIndex = chars.Count });
                    }
                    else if (open.Count > 0)
                    {
                        var l = open.Pop();
                        l.linkTextLength = chars.Count - l.linkTextfirstCharacterIndex;
                        links.Add(l);
                    }
                }
            }
            Chars(_text.Substring(pos));
            info.characterCount = chars.Count;
            info.characterInfo = chars.Count > 0 ? chars.ToArray() : new TMP_CharacterInfo[8];
            links.Sort((a, b) => a.linkTextfirstCharacterIndex.CompareTo(b.linkTextfirstCharacterIndex));
            info.linkInfo = links.ToArray();
            info.linkCount = links.Count;
            info.lineCount = chars.Count > 0 ? line + 1 : 0;
            _info = info;
            _stale = false;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
