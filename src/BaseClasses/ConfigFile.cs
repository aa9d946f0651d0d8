/*
 * Wraps an XML settings file. Open loads the file and keeps its path, the indexer reads or writes
 * the text of a root child element by name, and Save writes back to that path.
 */
namespace Ambulance.BaseClasses {

	using System;
	using System.Data.SqlTypes;
	using System.Xml.Linq;

	public class ConfigFile {

		private XDocument cf;
		private string filename;

		public ConfigFile() { }

		public void Open(string fname) {

			this.cf = XDocument.Load(fname);
			this.filename = fname;
		}

		public void Save() {
			this.cf.Save(this.filename);
		}

		public String this[string par] {
			set {
				this.cf.Root.Element(par).Value = value;
			}
			get {
				return this.cf.Root.Element(par).Value;
			}
		}
	}
}
