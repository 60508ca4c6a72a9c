using System;
using System.Collections.Generic;
using System.Windows.Forms;

// Custom References
using belteRio.Controls;


namespace belteRio.DbInsertHelper
{
	/// <summary>
	/// Holds all the connections and templates for a project.
	/// </summary>
	[Serializable()]
	public class GenerationProject
	{

        private string _basePath = string.Empty;
        public string BasePath
        {
          get { return _basePath; }
          set { _basePath = value; }
        }

        private List<ConnectionStringInfo> _connections = new List<ConnectionStringInfo>();
        public List<ConnectionStringInfo> Connections
        {
          get { return _connections; }
          set { _connections = value; }
        }

        private List<TemplateInfo> _templates = new List<TemplateInfo>();
        public List<TemplateInfo> Templates
        {
          get { return _templates; }
          set { _templates = value; }
        }


        /// <summary>
        /// Use for CommandLine executing. switch absolute paths to relative using the base path.
        /// </summary>
        public void TemplateToRelative()
        {
            // An empty base path would match every location through StartsWith, so the paths are
            // left unchanged instead.
            if (_basePath == string.Empty)
            {
                return;
            }

            string origPath;

            foreach (TemplateInfo ti in _templates)
            {
                origPath = ti.Location;
                // The match is case-sensitive, so a location cased differently from the base path
                // stays absolute.
                if (origPath.StartsWith(_basePath))
                {
                    // Strip out the base path and replace with ".\"
                    origPath = origPath.Replace(_basePath, @".\");
                    ti.Location = origPath;
                }
            }
        }


        /// <summary>
        /// Use for CommandLine executing. switch relative paths to absolute using the base path.
        /// </summary>
        public void RelativeToTemplate()
        {
            // Without a base path there is nothing to rebuild absolute locations from, so relative
            // ones stay as they are.
            if (_basePath == string.Empty)
            {
                return;
            }

            string origPath;

            foreach (TemplateInfo ti in _templates)
            {
                origPath = ti.Location;
                // Only locations written by TemplateToRelative, or by hand in the same ".\" form,
                // are expanded.
                if (origPath.StartsWith(@".\"))
                {
                    // Strip out ".\" and replace with the base path.
                    origPath = _basePath + origPath.Substring(2);
                    ti.Location = origPath;
                }
            }
        }

	}
}
