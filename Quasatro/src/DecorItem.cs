/*
 * Describes a decoration placed on a page, a text item by default, whose box, rotation, colours
 * and text styling are stored through data contracts. Its defaults are set in one place and used
 * both for new items and for deserialized ones. GraphicDef and TextPreset hold named entries, with
 * a geometry builder or an action on a DecorItem. InstagramFont copies its font choice and style
 * flags onto a DecorItem, picking the font through FontLibrary.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace Quasatro
{
    [DataContract]
    public class DecorItem
    {
        public const string TextKind = "testo";

        [DataMember] public string Kind { get; set; }
        [DataMember] public double X { get; set; }
        [DataMember] public double Y { get; set; }
        [DataMember] public double W { get; set; }
        [DataMember] public double H { get; set; }
        [DataMember] public double Rotation { get; set; }
        [DataMember] public double Opacity { get; set; }
        [DataMember] public string Color { get; set; }
        [DataMember] public string Text { get; set; }
        [DataMember] public string FontFamily { get; set; }
        [DataMember] public double FontSizePt { get; set; }
        [DataMember] public bool Bold { get; set; }
        [DataMember] public bool Italic { get; set; }
        [DataMember] public bool Uppercase { get; set; }
        [DataMember] public int Align { get; set; }
        [DataMember] public double Spacing { get; set; }
        [DataMember] public double LineHeight { get; set; }
        [DataMember] public string LabelColor { get; set; }
        [DataMember] public bool Shadow { get; set; }
        [DataMember] public bool Glow { get; set; }
        [DataMember] public double StrokeMm { get; set; }

        public DecorItem()
        {
            Init();
        }

        /// <summary>
        /// DataContractSerializer does not run constructors, so this hook calls Init first; members
        /// missing from the stored data then keep the same defaults a new item gets, instead of
        /// zero or null.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext c)
        {
            Init();
        }

        /// <summary>
        /// Kind starts as TextKind, so an item is a text item unless Kind is changed; opacity and
        /// line height start at 1.0 rather than 0.
        /// </summary>
        void Init()
        {
            Kind = TextKind;
            Opacity = 1.0;
            Color = "#1A1A1A";
            Text = "Testo";
            FontFamily = "Georgia";
            FontSizePt = 18.0;
            Align = 1;
            LineHeight = 1.0;
            StrokeMm = 0.5;
        }

        public bool IsText { get { return Kind == TextKind; } }

        /// <summary>Whether the point, in mm, lies inside the item's box (edges included).</summary>
        public bool Contains(double x, double y) { return x >= X && x <= X + W && y >= Y && y <= Y + H; }

        /// <summary>
        /// Every member is a string or a value type, and strings are immutable, so this shallow
        /// copy can be edited without affecting the source item.
        /// </summary>
        public DecorItem Clone()
        {
            return (DecorItem)MemberwiseClone();
        }
    }

    public class GraphicDef
    {
        public string Id, Name, Group;
        public double Aspect;
        public Func<double, double, Geometry> Stroke, Fill;
        public bool Filled, UsesText;
        public string DefaultColor;
    }

    public class TextPreset
    {
        public string Name, Group;
        public Action<DecorItem> Apply;

        /// <summary>Testo semplice: lascia al nuovo DecorItem le sue impostazioni predefinite.</summary>
        public static TextPreset Plain()
        {
            return new TextPreset { Name = "Testo", Group = "", Apply = d => { } };
        }
    }

    public class InstagramFont
    {
        public string Name;
        public string Font;
        /// <summary>
        /// Empty by default, so ApplyTo falls straight back to Font unless alternatives are set.
        /// </summary>
        public string[] Alternatives = new string[0];
        public string Sample;
        public bool Bold, Italic, Upper, Glow;
        public double SizePt = 28;
        public double Spacing;

        /// <summary>
        /// Only the font family and the style flags are set; the item's size, colour and text stay
        /// as they were.
        /// </summary>
        public void ApplyTo(DecorItem t)
        {
            t.FontFamily = FontLibrary.FirstAvailable(Alternatives, Font);
            t.Bold = Bold;
            t.Italic = Italic;
            t.Uppercase = Upper;
            t.Spacing = Spacing;
            t.Glow = Glow;
        }
    }
}
