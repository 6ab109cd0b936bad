// Stand-in for TextMeshPro: text components holding their settings; the text info (characters laid out plainly
// in lines, and the <link=...> ranges) is computed from the text.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Black = 900 }

    public class TMP_Asset : ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset
    {
        public Material material;
        public Font sourceFontFile;
        public bool HasCharacter(char character) => true;
    }
    public class TMP_SpriteAsset : TMP_Asset { }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index, lineNumber;
        public bool isVisible;
        public float ascender, descender, baseLine, pointSize, scale;
        public Vector3 topLeft, topRight, bottomLeft, bottomRight, origin;
        public Color32 color;
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode, linkIdFirstCharacterIndex, linkIdLength, linkTextfirstCharacterIndex, linkTextLength;
        internal string _id, _text;
        public string GetLinkID() => _id ?? "";
        public string GetLinkText() => _text ?? "";
    }

    public struct TMP_LineInfo { public int firstCharacterIndex, lastCharacterIndex, characterCount; public float ascender, descender, width; }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, linkCount, lineCount, wordCount, spaceCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[1];
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tag = new("<(/?)([a-zA-Z#]+)(?:=\"?([^\">]*)\"?)?[^>]*>");
        private string _text = "";
        [NonSerialized] private TMP_TextInfo _info;
        [NonSerialized] private bool _stale = true;
        public virtual string text { get => _text; set { _text = value ?? ""; _stale = true; SetVerticesDirty(); } }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode is TextWrappingModes.Normal or TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = Color.black;
        public Color32 faceColor { get; set; } = Color.white;
        public Vector4 margin { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }
        public bool isTextOverflowing => false;
        public TMP_SpriteAsset spriteAsset { get; set; }
        private float Advance => fontSize * 0.5f + characterSpacing;
        private float LineHeight => fontSize * 1.2f;
        public float preferredWidth { get { float w = 0f; foreach (var l in Visible().Split('\n')) w = Mathf.Max(w, l.Length * Advance); return w; } }
        public float preferredHeight => Visible().Split('\n').Length * LineHeight;
        public Vector2 GetPreferredValues() => new(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) { var t = _text; _text = text; var v = GetPreferredValues(); _text = t; return v; }
        public string GetParsedText() => Visible();
        private string Visible() => richText ? Tag.Replace(_text, "") : _text;

        public TMP_TextInfo textInfo { get { if (_stale) ForceMeshUpdate(); return _info; } }
        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        public void ForceMeshUpdate(bool ignoreActiveState) => ForceMeshUpdate(ignoreActiveState, false);
        // Characters advance half an em each from the rect's top-left; '\n' starts a new line.
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            var info = new TMP_TextInfo(this);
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
                        character = ch, index = chars.Count, lineNumber = line, isVisible = !char.IsWhiteSpace(ch), pointSize = fontSize, scale = 1f, color = color,
                        ascender = top, descender = top - LineHeight, baseLine = top - fontSize,
                        topLeft = new Vector3(left, top), topRight = new Vector3(left + Advance, top),
                        bottomLeft = new Vector3(left, top - LineHeight), bottomRight = new Vector3(left + Advance, top - LineHeight),
                        origin = new Vector3(left, top - fontSize),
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
                        open.Push(new TMP_LinkInfo { textComponent = this, _id = id, hashCode = id.GetHashCode(), linkIdFirstCharacterIndex = m.Index + 6, linkIdLength = id.Length, linkTextfirstCharacterIndex = chars.Count });
                    }
                    else if (open.Count > 0)
                    {
                        var l = open.Pop();
                        l.linkTextLength = chars.Count - l.linkTextfirstCharacterIndex;
                        l._text = new string(chars.GetRange(l.linkTextfirstCharacterIndex, l.linkTextLength).ConvertAll(c => c.character).ToArray());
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
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<Renderer>();
    }

    public static class TMP_TextUtilities
    {
        // The link whose characters' box holds the point (in the text's local space).
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            var p = text.transform.InverseTransformPoint(position);
            var info = text.textInfo;
            for (int i = 0; i < info.linkCount; i++)
                for (int c = info.linkInfo[i].linkTextfirstCharacterIndex, n = 0; n < info.linkInfo[i].linkTextLength; n++, c++)
                {
                    var ch = info.characterInfo[c];
                    if (p.x >= ch.bottomLeft.x && p.x <= ch.topRight.x && p.y >= ch.bottomLeft.y && p.y <= ch.topRight.y) return i;
                }
            return -1;
        }
    }
}
