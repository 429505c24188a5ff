// Stand-in for an Analysis Services server, reached through AMO's Server: each instance is a folder
// under a data folder (AMO_SERVER_DATA, else AnalysisServer beside the running program), each
// database one XML file in it. Processing an object marks it in the stored copy with the process
// type and time (attributes ProcessType and LastProcessed).
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

#endregion

namespace Microsoft.AnalysisServices
{
	public class Server
	{
		private static readonly XmlSerializer serializer = new XmlSerializer(typeof(Database));
		private string folder;
		// Stored copies changed inside a transaction, by database ID; null for a dropped database.
		private Dictionary<string, XElement> transaction;

		public Server()
		{
			Databases = new ModelCollection<Database>(this);
		}

		public ModelCollection<Database> Databases { get; }

		/// <summary>While set, commands are recorded in CaptureLog instead of being sent.</summary>
		public bool CaptureXml { get; set; }
		public List<string> CaptureLog { get; } = new List<string>();

		public void Connect(string connectionString)
		{
			string dataFolder = Environment.GetEnvironmentVariable("AMO_SERVER_DATA") ?? Path.Combine(AppContext.BaseDirectory, "AnalysisServer");
			folder = Path.Combine(dataFolder, connectionString.Replace('\\', '/'));
			Directory.CreateDirectory(folder);
			Databases.Clear();
			foreach (string file in Directory.GetFiles(folder, "*.xml"))
			{
				using (FileStream stream = File.OpenRead(file)) Databases.Add((Database) serializer.Deserialize(stream));
			}
		}

		public void Disconnect()
		{
			folder = null;
		}

		public void BeginTransaction()
		{
			transaction = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
		}

		public void CommitTransaction()
		{
			Save(transaction);
			transaction = null;
		}

		/// <summary>
		/// Sends the captured commands as one batch and empties the log. Transactional, nothing is
		/// stored unless every command succeeds. Parallel or not, the commands run in the order they
		/// were captured, which keeps a recalc after the loads it depends on.
		/// </summary>
		public void ExecuteCaptureLog(bool transactional, bool parallel)
		{
			XElement batch = XElement.Parse("<Batch>" + string.Concat(CaptureLog) + "</Batch>");
			CaptureLog.Clear();
			Execute(batch.Elements(), transactional);
		}

		internal static Server Of(ModelComponent component) => component.Ancestor<Server>() ?? throw new AmoException("The object is not on a server.");

		internal void Alter(Database database)
		{
			var document = new XDocument();
			using (XmlWriter writer = document.CreateWriter()) serializer.Serialize(writer, database);
			Send(new XElement("Alter", new XAttribute("Database", database.ID), document.Root));
		}

		internal void Drop(Database database)
		{
			Send(new XElement("Delete", new XAttribute("Database", database.ID)));
			Databases.Remove(database);
		}

		internal void Process(MajorObject target, ProcessType type)
		{
			var command = new XElement("Process", new XAttribute("Database", target.Ancestor<Database>().ID), new XAttribute("Type", type));
			// The path from the database down to the object, such as Cube then MeasureGroup.
			for (ModelComponent o = target; !(o is Database); o = (ModelComponent) o.Parent)
				command.AddFirst(new XElement(o.GetType().Name, ((NamedComponent) o).ID));
			Send(command);
		}

		private void Send(XElement command)
		{
			if (folder == null) throw new AmoException("The server is not connected.");
			if (CaptureXml)
			{
				CaptureLog.Add(command.ToString());
				return;
			}
			Execute(new[] { command }, true);
		}

		// Inside a transaction the changes wait for the commit; otherwise they are stored after each
		// command, or once after all of them when transactional.
		private void Execute(IEnumerable<XElement> commands, bool transactional)
		{
			var work = transaction ?? new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
			foreach (XElement command in commands)
			{
				Run(command, work);
				if (!transactional && work != transaction) Save(work);
			}
			if (work != transaction) Save(work);
		}

		private void Run(XElement command, Dictionary<string, XElement> work)
		{
			string id = (string) command.Attribute("Database");
			if (!work.TryGetValue(id, out XElement stored) && File.Exists(FileOf(id))) stored = XElement.Load(FileOf(id));
			if (command.Name == "Alter")
			{
				work[id] = command.Elements().Single();
				return;
			}
			if (stored == null) throw new AmoException($"The server holds no database '{id}'.");
			if (command.Name == "Delete")
			{
				work[id] = null;
				return;
			}
			XElement target = stored;
			foreach (XElement step in command.Elements())
			{
				target = target.Descendants(step.Name).FirstOrDefault(e => string.Equals((string) e.Element("ID"), step.Value, StringComparison.OrdinalIgnoreCase))
					?? throw new AmoException($"The server holds no {step.Name} '{step.Value}' in database '{id}'.");
			}
			target.SetAttributeValue("ProcessType", (string) command.Attribute("Type"));
			target.SetAttributeValue("LastProcessed", DateTime.Now.ToString("s"));
			work[id] = stored;
		}

		private void Save(Dictionary<string, XElement> work)
		{
			foreach (KeyValuePair<string, XElement> database in work)
			{
				if (database.Value == null) File.Delete(FileOf(database.Key));
				else database.Value.Save(FileOf(database.Key));
			}
		}

		private string FileOf(string databaseId) => Path.Combine(folder, databaseId + ".xml");
	}
}
