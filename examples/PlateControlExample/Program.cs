using System;
using System.Linq;
using System.Windows.Forms;
using Falcon_2Plate_Control;

namespace PlateControlExample
{
    /// <summary>
    /// A form hosting the plate control and the unit view: the plate type from the command line (or
    /// the first one found in the Plates folder beside the program), well groups 1 (X) and 3 (Y) open.
    /// A click on a well group opens or closes it in both controls.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();

            VALVATRO2PlateControl plate = new VALVATRO2PlateControl { Dock = DockStyle.Fill };
            VALVATRO2UnitView unit = new VALVATRO2UnitView { Dock = DockStyle.Right, Width = 300 };

            string plateType = args.Length > 0 ? args[0] : plate.KnownPlateTypes.Split('\n').FirstOrDefault(t => t != "");
            if (plateType == null)
            {
                MessageBox.Show("No plate definitions in the Plates folder beside the program.", "PlateControlExample");
                return;
            }

            plate.PlateType = plateType;
            unit.PlateType = plateType;
            plate.OpenWellGroups = "X0Y00000";
            unit.OpenWellGroups = plate.OpenWellGroups;

            plate.ControlClicked += (controlName, value) =>
            {
                if (controlName.StartsWith("WellGroupOpen"))
                {
                    int wg = int.Parse(controlName.Substring("WellGroupOpen".Length));
                    plate.SetWellGroupOpen(wg, bool.Parse(value));
                    unit.SetWellGroupOpen(wg, bool.Parse(value));
                }
            };

            Form form = new Form { Text = "VALVATRO2 plate: " + plateType + " (" + plate.OpenWellGroups + ")", Width = 900, Height = 400 };
            form.Controls.Add(plate);
            form.Controls.Add(unit);
            Application.Run(form);
        }
    }
}
