/*
 * Extension methods that read the current selection from the Visual Studio automation model (DTE)
 * and turn configuration lists into display text. The selection helpers return empty results or
 * false when nothing suitable is selected, and the file helper walks project items recursively, so
 * a selected folder yields the files beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EnvDTE;
using EnvDTE80;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension
{
    internal static class Utilities
    {
        /// <summary>
        /// Gets the names of the projects that are selected, or
        /// empty array in case something else is selected.
        /// </summary>
        public static string[] GetSelectedProjectNames(this DTE2 dte)
        {
            // Names come back only when every selected Solution Explorer item is a project; a
            // single other item, such as a file selected next to two projects, makes the whole
            // result empty. No selection also gives an empty array.
            List<string> selected = new List<string>();
            foreach (object item in (object[])dte.ToolWindows.SolutionExplorer.SelectedItems)
            {
                object obj = ((UIHierarchyItem)item).Object;
                if (obj is Project project)
                {
                    selected.Add(project.Name);
                }
                else
                {
                    return Array.Empty<string>();
                }
            }
            return selected.ToArray();
        }

        /// <summary>
        /// Adds each file of a physical-file item, then recurses into every child whatever its
        /// kind, so files under a folder or nested under another file are included. Nothing removes
        /// duplicates: selecting a folder and a file inside it lists that file twice.
        /// </summary>
        private static void CollectFiles(ProjectItem item, List<SelectedFile> files)
        {
            if (item == null)
            {
                return;
            }

            if (item.Kind == Constants.vsProjectItemKindPhysicalFile)
            {
                // get_FileNames counts from 1, up to FileCount.
                for (short i = 1; i <= item.FileCount; i++)
                {
                    files.Add(new SelectedFile { FullPath = item.get_FileNames(i), ProjectName = item.ContainingProject?.Name });
                }
            }

            if (item.ProjectItems != null)
            {
                foreach (ProjectItem childItem in item.ProjectItems)
                {
                    CollectFiles(childItem, files);
                }
            }
        }

        /// <summary>
        /// Gets the name of the files that are selected.
        /// </summary>
        public static SelectedFile[] GetSelectedFiles(this DTE2 dte)
        {
            // Selected entries without a ProjectItem add nothing.
            List<SelectedFile> files = new List<SelectedFile>();
            SelectedItems selections = dte.SelectedItems;
            if (selections != null)
            {
                foreach (SelectedItem selectedItem in selections)
                {
                    ProjectItem item = selectedItem.ProjectItem;
                    if (item != null)
                    {
                        CollectFiles(item, files);
                    }
                }
            }
            return files.ToArray();
        }

        /// <summary>
        /// Gets the selected text and associated file.
        /// </summary>
        public static bool GetSelectedText(this DTE dte, out string ProjectName, out string FileName, out int lineNumber)
        {
            // lineNumber is the selection's CurrentLine, the line of its active point. Without an
            // active document that has a text selection, the method returns false with empty names
            // and -1.
            ProjectName = string.Empty;
            FileName = string.Empty;
            lineNumber = -1;
            Document document = dte.ActiveDocument;
            if (document?.Selection is TextSelection selection)
            {
                FileName = document.FullName;
                lineNumber = selection.CurrentLine;
                ProjectName = document.ProjectItem?.ContainingProject?.Name ?? string.Empty;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces one line per configuration, "project.component.name", dropping ".name" for a
        /// new component and appending the language in brackets. Example: project "M", component
        /// "C", configuration "Debug", language "C++" gives "M.C.Debug (C++)". The nested grouping
        /// gathers entries sharing RhapsodyId, project name and component together, in the order
        /// each key first appears; RhapsodyId itself is not printed.
        /// </summary>
        public static List<string> ToText(this Config[] configurations)
        {
            List<string> result = new List<string>();
            StringBuilder sb = new StringBuilder();
            foreach (var hierarchy in configurations.GroupBy(x => x.RhapsodyId))
            {
                foreach (var model in hierarchy.GroupBy(x => x.RhapsodyProjectName))
                {
                    foreach (var component in model.GroupBy(x => x.Component))
                    {
                        foreach (Config config in component)
                        {
                            sb.Clear();
                            sb.Append(model.Key);
                            sb.Append(".");
                            sb.Append(component.Key);
                            if (!config.IsNewComponent)
                            {
                                sb.Append(".");
                                sb.Append(config.Name);
                            }
                            if (!string.IsNullOrEmpty(config.RhapsodyLanguage))
                            {
                                sb.Append(" (" + config.RhapsodyLanguage +")");
                            }
                            result.Add(sb.ToString());
                        }
                    }
                }
            }
            return result;
        }
    }
}
