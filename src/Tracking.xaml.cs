/*
 * Builds a tracking number from a date, a per-day piece counter and a hardware version, and can
 * keep the counter and version in production.xml inside a chosen folder. The constructor shows a
 * nonzero tracking value it is given, decoded by the protocol object. Picking a folder loads or
 * creates the XML and resets the counter to 0 when its stored date differs from the dialog's date.
 * Generate checks the text boxes, calls BuildTracking, advances the counter and writes it back if
 * a file was chosen. OK closes with a true result only when TrackingValue is nonzero.
 */
using CoSAclass;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Xml.Linq;

namespace CoSA
{
    public partial class Tracking : Window
    {
        /// <summary>
        /// Set once by the constructor; supplies both the XML date and the year, month and day
        /// fields of the tracking value.
        /// </summary>
        private DateTime _date;
        private string? _folderPath;
        private string? _xmlPath;
        public uint TrackingValue { get; private set; }
        public string? TrackingString { get; private set; }
        CoSA_protocol Envi = new CoSA_protocol(); // protocol


        public Tracking(DateTime date, uint Snum)
        {

            InitializeComponent();
            _date = date;
            TxtDate.Text = _date.ToString("yyyy-MM-dd");
            TrackingValue = Snum;
            // Zero means no tracking yet; a nonzero value is shown at once, so OK can be pressed
            // without generating.
            if (TrackingValue != 0)
            {
                // D10 pads to ten digits, e.g. 42 becomes "0000000042".
                TrackingString = TrackingValue.ToString("D10");
                TxtTrackingDec.Text = TrackingString + "\r\n";
                TxtTrackingDec.Text += Envi.DecodeTrackingToString(TrackingValue);
                MessageBox.Show("Tracking already set");
            }


        }

        private void BtnFolder_Click(object sender, RoutedEventArgs e)
        {
            // The file dialog serves as a folder picker: with CheckFileExists off the user can
            // accept the placeholder name, and only its directory part is kept.
            OpenFileDialog dlg = new OpenFileDialog
            {
                CheckFileExists = false,   // We don't want files
                CheckPathExists = true,
                FileName = "Select folder"
            };

            if (dlg.ShowDialog() == true)
            {
                _folderPath = System.IO.Path.GetDirectoryName(dlg.FileName);

                if (string.IsNullOrEmpty(_folderPath))
                {
                    MessageBox.Show("Invalid folder selection");
                    return;
                }
                _xmlPath = Path.Combine(_folderPath, "production.xml");
                LoadOrCreateXml();
            }
        }
        /* ------------------ XML HANDLING ------------------ */

        private void LoadOrCreateXml()
        {
            if (!File.Exists(_xmlPath))
            {
                var doc = new XDocument(
                    new XElement("Production",
                        new XElement("HwVersion", 1),
                        new XElement("LastDate", _date.ToString("yyyy-MM-dd")),
                        new XElement("DailyCounter", 0)
                    )
                );

                doc.Save(_xmlPath);
            }

            var xml = XDocument.Load(_xmlPath);

            var root = xml.Element("Production");

            TxtHw.Text = root.Element("HwVersion").Value;

            var lastDate = root.Element("LastDate").Value;

            // The counter is per day: dates are compared as yyyy-MM-dd strings, so a new day sets
            // DailyCounter back to "0" and saves it.
            if (lastDate != _date.ToString("yyyy-MM-dd"))
            {
                root.Element("LastDate").Value =
                    _date.ToString("yyyy-MM-dd");

                root.Element("DailyCounter").Value = "0";

                xml.Save(_xmlPath);
            }

            TxtCounter.Text = root.Element("DailyCounter").Value;
        }

        /* ------------------ GENERATE TRACKING ------------------ */

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Without a file, any empty box stops here; hand-typed values still generate but are
            // not saved.
            if (_xmlPath == null)
            {
                if ((TxtCounter.Text == "") ||
                    (TxtHw.Text == "") ||
                    (TxtDate.Text == ""))
                {
                    MessageBox.Show("Select folder first");
                    return;
                }
            }

            // 255 is rejected, so the counter cannot go past 254.
            if (!byte.TryParse(TxtCounter.Text, out byte piece) ||
                piece > 254)
            {
                MessageBox.Show("Invalid piece number (0–254)");
                return;
            }

            if (!byte.TryParse(TxtHw.Text, out byte hw) ||
                hw > 15)
            {
                MessageBox.Show("Invalid HW version (0–15)");
                return;
            }

            // The year is stored as an offset from 2000, e.g. 2025 gives 25.
            uint year = (uint)(_date.Year - 2000);
            uint month = (uint)_date.Month;
            uint day = (uint)_date.Day;

            TrackingValue = Envi.BuildTracking(piece, hw, year, month, day);

            TxtTrackingHex.Text = $"0x{TrackingValue:X8}";
            TxtTrackingDec.Text = TrackingValue.ToString("D10");
            TrackingString = TxtTrackingDec.Text;
            // After piece 254 this shows 255, which the next Generate rejects.
            TxtCounter.Text = (piece + 1).ToString();  // the next generate takes the next piece

            if (_xmlPath == null) { return; }   // exit if file not defined

            var xml = XDocument.Load(_xmlPath);

            var root = xml.Element("Production") ??
                throw new InvalidOperationException("Invalid production XML");

            // SetElementValue creates the element if it is missing, so a file lacking it is
            // repaired on save.
            root.SetElementValue("DailyCounter", piece + 1);
            root.SetElementValue("HwVersion", hw);

            xml.Save(_xmlPath);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (TrackingValue == 0)
            {
                MessageBox.Show("Generate tracking first");
                return;
            }

            // A true DialogResult tells the caller that TrackingValue and TrackingString hold the
            // result.
            DialogResult = true;
            Close();
        }
    }
}
