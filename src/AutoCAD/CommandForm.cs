/*
 * Holds the title, description, button label, input fields, optional schedule rows and issues, and
 * fixed values for a command's parameter form; description and button label have defaults.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using ObtaVio.Scheduling;
using ObtaVio.UI;

namespace ObtaVio.AutoCAD
{
    public class CommandForm
    {
        public string Title;
        public string Description = "Enter the parameters, then continue in the drawing.";
        public string Accept = "Continue";
        public List<ParameterField> Fields = new List<ParameterField>();
        public IList<ScheduleRow> Rows;
        public IList<ScheduleIssue> Issues;
        public Dictionary<string, string> FixedValues = new Dictionary<string, string>();
    }
}
