// Stand-in for the Crystal Reports runtime's engine (CrystalDecisions.CrystalReports.Engine): only
// the members that FormDANFE calls. A report's definition is the plain text file that ReportClass
// reads (see src/DANFE.rpt); drawing it gives its lines of text and its pictures.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Reflection;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument
    {
        private const int LineWidth = 100;
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public Database Database { get; } = new Database();
        public ReportDefinition ReportDefinition { get; } = new ReportDefinition();
        public List<ReportDocument> Subreports { get; } = new List<ReportDocument>();

        /// <summary>
        /// Binds each of the report's tables that the DataSet holds by name; the others stay as
        /// they were bound.
        /// </summary>
        public void SetDataSource(DataSet dataSet)
        {
            foreach (Table table in Database.Tables)
            {
                if (dataSet.Tables.Contains(table.Name)) table.SetDataSource(dataSet);
            }
        }

        public void SetParameterValue(string name, object value)
        {
            if (!parameters.ContainsKey(name)) throw new ArgumentException("The report has no parameter " + name);
            parameters[name] = value;
        }

        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            File.WriteAllBytes(fileName, Pdf.Write(Draw()));
        }

        /// <summary>
        /// Releases the report: its tables and its subreports' tables are bound to nothing.
        /// </summary>
        public void Close()
        {
            foreach (Table table in Database.Tables) table.Data = null;
            foreach (ReportDocument subreport in Subreports) subreport.Close();
        }

        /// <summary>
        /// Reads a definition: "table NAME", "picture NAME TABLE", "parameter NAME" and
        /// "subreport NAME", after which the entries belong to that subreport.
        /// </summary>
        internal void Read(TextReader reader)
        {
            ReportDocument current = this;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                switch (words[0])
                {
                    case "table":
                        current.Database.Tables.Add(new Table(words[1]));
                        break;
                    case "picture":
                        current.ReportDefinition.ReportObjects.Add(new ReportObject(words[1], words[2]));
                        break;
                    case "parameter":
                        current.parameters.Add(words[1], null);
                        break;
                    case "subreport":
                        current = new ReportDocument();
                        Subreports.Add(current);
                        break;
                    default:
                        throw new FormatException("Unknown report entry: " + line);
                }
            }
        }

        /// <summary>
        /// The report as drawn: strings are lines of text, byte[] are pictures. Its tables in the
        /// definition's order, each bound row's values as "column: value", then its subreports,
        /// then its parameter values.
        /// </summary>
        internal List<object> Draw()
        {
            List<object> drawing = new List<object>();
            foreach (Table table in Database.Tables)
            {
                drawing.Add("[" + table.Name + "]");
                if (table.Data == null) continue;
                foreach (DataRow row in table.Data.Rows)
                {
                    string line = "";
                    foreach (DataColumn column in table.Data.Columns)
                    {
                        byte[] picture = row[column] as byte[];
                        if (picture != null)
                        {
                            if (line != "") drawing.Add(line);
                            line = "";
                            if (!ReportDefinition.Suppresses(table.Name)) drawing.Add(picture);
                            continue;
                        }
                        string field = column.ColumnName + ": " + row[column];
                        if (line != "" && line.Length + 3 + field.Length > LineWidth)
                        {
                            drawing.Add(line);
                            line = "";
                        }
                        line += (line == "" ? "" : "   ") + field;
                        for (; line.Length > LineWidth; line = line.Substring(LineWidth))
                        {
                            drawing.Add(line.Substring(0, LineWidth));
                        }
                    }
                    if (line != "") drawing.Add(line);
                }
            }
            foreach (ReportDocument subreport in Subreports)
            {
                drawing.AddRange(subreport.Draw());
            }
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                drawing.Add(parameter.Key + ": " + parameter.Value);
            }
            return drawing;
        }
    }

    /// <summary>
    /// A typed report: its definition is the resource named ResourceName in the derived class's
    /// assembly.
    /// </summary>
    public abstract class ReportClass : ReportDocument
    {
        protected ReportClass()
        {
            Assembly assembly = GetType().Assembly;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name != ResourceName && !name.EndsWith("." + ResourceName)) continue;
                using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                {
                    Read(reader);
                }
            }
        }

        public abstract string ResourceName { get; set; }
    }

    public class Database
    {
        public Tables Tables { get; } = new Tables();
    }

    /// <summary>
    /// The report's tables by name; a name that the definition lacks throws.
    /// </summary>
    public class Tables : KeyedCollection<string, Table>
    {
        protected override string GetKeyForItem(Table item)
        {
            return item.Name;
        }
    }

    public class Table
    {
        internal Table(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        internal DataTable Data { get; set; }

        /// <summary>
        /// Binds the DataSet's table of the same name.
        /// </summary>
        public void SetDataSource(DataSet dataSet)
        {
            Data = dataSet.Tables[Name];
        }
    }

    public class ReportDefinition
    {
        public ReportObjects ReportObjects { get; } = new ReportObjects();

        /// <summary>
        /// Whether a suppressed picture object hides the pictures of this table.
        /// </summary>
        internal bool Suppresses(string tableName)
        {
            foreach (ReportObject reportObject in ReportObjects)
            {
                if (reportObject.TableName == tableName && reportObject.ObjectFormat.EnableSuppress) return true;
            }
            return false;
        }
    }

    public class ReportObjects : KeyedCollection<string, ReportObject>
    {
        protected override string GetKeyForItem(ReportObject item)
        {
            return item.Name;
        }
    }

    /// <summary>
    /// A picture object: it shows the pictures of one table.
    /// </summary>
    public class ReportObject
    {
        internal ReportObject(string name, string tableName)
        {
            Name = name;
            TableName = tableName;
        }

        internal string Name { get; }

        internal string TableName { get; }

        public ObjectFormat ObjectFormat { get; } = new ObjectFormat();
    }

    public class ObjectFormat
    {
        public bool EnableSuppress { get; set; }
    }
}

namespace CrystalDecisions.Shared
{
    public enum ExportFormatType { PortableDocFormat }
}
