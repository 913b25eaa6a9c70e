using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace QuaviRia
{
    /// <summary>
    /// One value tile: a full tile in devList, a compact row in minidevList.
    /// </summary>
    public partial class PumpValue : UserControl
    {
        public int index;
        public int Exponent;
        /// <summary>
        /// The device's pressure unit answer, "N:code"; code 0 mbar, 1 Torr, 2 Pa.
        /// </summary>
        public string pUnit;
        public bool pressure;

        public PumpValue()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows unit beside the value. A pressure tile shows the unit that pUnit's code selects
        /// instead, as MainWindow.pressureConvertor converts its values to it.
        /// </summary>
        public void setUnit(string unit)
        {
            if (pressure)
            {
                switch (int.Parse(pUnit.Split(':')[1]))
                {
                    case 1:
                        unit = "Torr";
                        break;

                    case 2:
                        unit = "Pa";
                        break;
                }
            }
            Unit.Text = minUnit.Text = unit;
        }

        /// <summary>
        /// raw is parsed invariantly and scaled by 10^Exponent, so "1234" with Exponent -1 shows
        /// 123.4. A pressure tile shows MainWindow.pressureConvertor(raw) instead.
        /// </summary>
        public void setValue(string raw)
        {
            if (pressure)
            {
                Value.Text = minValue.Text = ((MainWindow)Application.Current.MainWindow).pressureConvertor(raw);
            }
            else
            {
                decimal d = decimal.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture) * (decimal)Math.Pow(10, Exponent);
                Value.Text = minValue.Text = d.ToString(CultureInfo.InvariantCulture);
            }
        }

        public void Maximize()
        {
            full.Visibility = Visibility.Visible;
            mini.Visibility = Visibility.Collapsed;
        }

        public void Minimize()
        {
            full.Visibility = Visibility.Collapsed;
            mini.Visibility = Visibility.Visible;
        }
    }
}
