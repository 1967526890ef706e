// Stand-in for the host's special input objects (Grasshopper.Kernel.Special): number slider, panel and
// boolean toggle, each a parameter that outputs its own value.
using System;
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Types;

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float, Integer, Even, Odd }

    /// <summary>
    /// Range, precision and value of a number slider; the value is kept inside the range and rounded.
    /// </summary>
    public class GH_SliderBase
    {
        private decimal _minimum = 0m, _maximum = 1m, _value = 0.25m;
        private int _decimals = 3;
        private GH_SliderAccuracy _type = GH_SliderAccuracy.Float;

        internal Action Changed;

        public decimal Minimum { get => _minimum; set { _minimum = value; Update(_value); } }
        public decimal Maximum { get => _maximum; set { _maximum = value; Update(_value); } }
        public int DecimalPlaces { get => _decimals; set { _decimals = Math.Max(0, value); Update(_value); } }
        public GH_SliderAccuracy Type { get => _type; set { _type = value; Update(_value); } }
        public decimal Value { get => _value; set => Update(value); }

        private void Update(decimal value)
        {
            value = Math.Max(_minimum, Math.Min(_maximum, value));
            // Even and Odd are only rounded to whole numbers here, so an Even slider can hold 3;
            // Grasshopper's slider keeps those types to even or odd integers.
            value = Math.Round(value, _type == GH_SliderAccuracy.Float ? _decimals : 0, MidpointRounding.AwayFromZero);
            if (value == _value) return;
            _value = value;
            Changed?.Invoke();
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item)
        {
            Slider.Changed = () => ExpireSolution(true);
        }

        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a2001");
        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        public decimal CurrentValue => Slider.Value;

        public bool SetSliderValue(decimal value)
        {
            Slider.Value = value;
            return true;
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Append(new GH_Number((double)CurrentValue));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("SliderMin", Slider.Minimum.ToString(CultureInfo.InvariantCulture));
            writer.SetString("SliderMax", Slider.Maximum.ToString(CultureInfo.InvariantCulture));
            writer.SetString("SliderValue", Slider.Value.ToString(CultureInfo.InvariantCulture));
            writer.SetInt32("SliderDecimals", Slider.DecimalPlaces);
            writer.SetInt32("SliderType", (int)Slider.Type);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (!reader.ItemExists("SliderValue")) return true;
            Slider.Type = (GH_SliderAccuracy)reader.GetInt32("SliderType");
            Slider.DecimalPlaces = reader.GetInt32("SliderDecimals");
            Slider.Minimum = decimal.Parse(reader.GetString("SliderMin"), CultureInfo.InvariantCulture);
            Slider.Maximum = decimal.Parse(reader.GetString("SliderMax"), CultureInfo.InvariantCulture);
            Slider.Value = decimal.Parse(reader.GetString("SliderValue"), CultureInfo.InvariantCulture);
            return true;
        }
    }

    public class GH_PanelProperties
    {
        public bool Multiline { get; set; } = true;
        public bool Wrap { get; set; } = true;
        public bool SpecialCodes { get; set; } = true;
        public bool Stream { get; set; }
        public Color Colour { get; set; } = Color.FromArgb(255, 255, 250, 90);
    }

    /// <summary>
    /// Shows the data wired into it; without wires it outputs its own text.
    /// </summary>
    public class GH_Panel : GH_Param<IGH_Goo>
    {
        private string m_userText = "";

        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input", GH_ParamAccess.list) { }

        public override Guid ComponentGuid => new Guid("7f276436-c34e-4843-955c-e620c7c966f5");
        public GH_PanelProperties Properties { get; } = new GH_PanelProperties();

        public string UserText
        {
            get => m_userText;
            set => m_userText = value ?? "";
        }

        public bool SetUserText(string text)
        {
            UserText = text;
            ExpireSolution(true);
            return true;
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Append(new GH_String(m_userText));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("UserText", m_userText);
            writer.SetBoolean("Multiline", Properties.Multiline);
            writer.SetBoolean("Wrap", Properties.Wrap);
            writer.SetBoolean("SpecialCodes", Properties.SpecialCodes);
            writer.SetBoolean("Stream", Properties.Stream);
            writer.SetInt32("Colour", Properties.Colour.ToArgb());
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (!reader.ItemExists("UserText")) return true;
            UserText = reader.GetString("UserText");
            Properties.Multiline = reader.GetBoolean("Multiline");
            Properties.Wrap = reader.GetBoolean("Wrap");
            Properties.SpecialCodes = reader.GetBoolean("SpecialCodes");
            Properties.Stream = reader.GetBoolean("Stream");
            Properties.Colour = Color.FromArgb(reader.GetInt32("Colour"));
            return true;
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a2003");
        public bool Value { get; set; }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Append(new GH_Boolean(Value));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("ToggleValue", Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Value = reader.GetBoolean("ToggleValue");
            return true;
        }
    }
}
