/*
 * Checks that TemplateToRelative rewrites only template locations under the base path, turning
 * C:\gen\templates\proc.tpl into .\templates\proc.tpl, and that RelativeToTemplate turns them
 * back, while locations elsewhere stay as they are. It also checks that an empty base path leaves
 * every location untouched.
 */
using System.Linq;
using belteRio.Controls;
using belteRio.DbInsertHelper;
using Xunit;

namespace belteRio.Tests
{
    public class GenerationProjectTests
    {
        private static GenerationProject NewProject(string basePath)
        {
            GenerationProject project = new GenerationProject();
            project.BasePath = basePath;
            project.Connections.Add(new ConnectionStringInfo("local", "stand-in", "Data Source=127.0.0.1"));
            project.Templates.Add(new TemplateInfo("inside", "", @"C:\gen\templates\proc.tpl"));
            // This one lies on another drive, outside the base path, so it should never be
            // rewritten.
            project.Templates.Add(new TemplateInfo("outside", "", @"D:\other\table.tpl"));
            return project;
        }

        private static string[] Locations(GenerationProject project)
        {
            return project.Templates.Select(t => t.Location).ToArray();
        }

        [Fact]
        public void TemplateToRelativeAndBackChangeOnlyLocationsUnderTheBasePath()
        {
            GenerationProject project = NewProject(@"C:\gen\");
            // The ".." is kept as written: the path is compared by its text, not resolved.
            project.Templates.Add(new TemplateInfo("parent", "", @"C:\gen\sub\..\up.tpl"));

            project.TemplateToRelative();
            Assert.Equal(new[] { @".\templates\proc.tpl", @"D:\other\table.tpl", @".\sub\..\up.tpl" }, Locations(project));

            project.RelativeToTemplate();
            Assert.Equal(new[] { @"C:\gen\templates\proc.tpl", @"D:\other\table.tpl", @"C:\gen\sub\..\up.tpl" }, Locations(project));
            // ToString gives the name for both templates and connections.
            Assert.Equal("inside", project.Templates[0].ToString());
            Assert.Equal("local", project.Connections[0].ToString());
        }

        [Fact]
        public void EmptyBasePathLeavesEveryLocation()
        {
            GenerationProject project = NewProject(string.Empty);
            // Already relative, so it must come back from both calls unchanged.
            project.Templates.Add(new TemplateInfo("relative", "", @".\keep.tpl"));
            string[] before = Locations(project);

            project.TemplateToRelative();
            Assert.Equal(before, Locations(project));
            project.RelativeToTemplate();
            Assert.Equal(before, Locations(project));
        }
    }
}
