/*
 * Two serializable data holders, each pairing a name and description with either a template
 * location or a connection string. Each one's ToString returns only its name, so code that formats
 * an instance as text shows just that name.
 */
using System;

namespace belteRio.Controls
{
    [Serializable]
    public class TemplateInfo
    {
        /// <summary>
        /// Name starts as "default" when the parameterless constructor is used; the three-argument
        /// constructor replaces it, even with null.
        /// </summary>
        private string _name = "default";
        private string _desc;
        private string _location;

        public string Name { get { return _name; } set { _name = value; } }
        public string Description { get { return _desc; } set { _desc = value; } }
        public string Location { get { return _location; } set { _location = value; } }

        public TemplateInfo()
        {
        }

        public TemplateInfo(string name, string desc, string loc)
        {
            _name = name;
            _desc = desc;
            _location = loc;
        }

        public override string ToString()
        {
            return _name;
        }
    }

    [Serializable]
    public class ConnectionStringInfo
    {
        /// <summary>
        /// The fields start empty rather than null, so the getters and ToString return empty
        /// strings until they are set; the constructor's arguments can still make them null.
        /// </summary>
        private string _name = string.Empty;
        private string _description = string.Empty;
        private string _connString = string.Empty;

        public string Name { get { return _name; } set { _name = value; } }
        public string Description { get { return _description; } set { _description = value; } }
        public string ConnectionString { get { return _connString; } set { _connString = value; } }

        public ConnectionStringInfo()
        {
        }

        public ConnectionStringInfo(string name, string desc, string connstr)
        {
            this._name = name;
            this._description = desc;
            this._connString = connstr;
        }

        public override string ToString()
        {
            return this._name;
        }
    }
}
