/*
 * Converts C/C++ files that ExtensionUtils.IsMultibyte reports as multibyte into a chosen
 * single-byte encoding, either through a dialog (EncodingConversion) or without UI
 * (EncodingConversionSilent). In the dialog, a producer fills the projectsFiles queue, either from
 * the given file lists or by a background task walking the solution. Meanwhile
 * AnalyzeFilesEncoding, started on form Load, drains that queue, records the multibyte files in
 * filesToConvert and adds tree nodes for them. The Convert button runs ConvertFiles on another
 * task for the checked file nodes. Workers touch controls only through the caller's Invoke
 * delegates, and all of them stop on the shared cancellation token, which is cancelled on closing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using Microsoft.VisualStudio.VCProjectEngine;

namespace IBM.Rhapsody.VisualStudioExtension
{
	/// <summary>
	/// Drives the controls of a dialog it doesn't own: it receives them from the form and wires
	/// them to its own handlers in the constructor.
	/// </summary>
	class EncodingConversion : EncodingConversionBase
	{
		private readonly DTE2 dte;
		/// <summary>
		/// Work queue shared between the producer (the constructor or ReadProjectsFiles) and
		/// AnalyzeFilesEncoding; because items are dequeued, each file is analyzed at most once.
		/// </summary>
		private readonly ConcurrentQueue<FileItem> projectsFiles;

		/// <summary>
		/// Volatile because each flag is written on one thread and read on another:
		/// projectsFilesRead tells the analysis loop that no more items will arrive, and
		/// projectsFilesAnalyzed gates the Convert button.
		/// </summary>
		private volatile bool projectsFilesRead;
		private volatile bool projectsFilesAnalyzed;

		/// <summary>
		/// Every worker task started here; FormClosing waits on all of them.
		/// </summary>
		private readonly List<Task> tasks = new List<Task>();
		private readonly List<Encoding> allEncodings = new List<Encoding>();
		/// <summary>
		/// Every multibyte file found; the Converted flags in it decide whether Convert or
		/// Continue/Close is shown.
		/// </summary>
		private readonly List<FileItem> filesToConvert = new List<FileItem>();

		private readonly CancellationTokenSource tokenSource;
		/// <summary>
		/// True only when file lists were passed in; EnableButtons then shows Continue instead of
		/// Close at the end.
		/// </summary>
		private readonly bool enableContinueButton;

		private readonly Button buttonConvert;
		private readonly Button buttonContinue;
		private readonly Button buttonClose;
		private readonly ToolStripStatusLabel toolStripStatusLabel;
		private readonly ComboBox comboBoxTarget;
		private readonly ToolStripProgressBar toolStripProgressBar;
		private readonly TreeView treeViewFiles;
		/// <summary>
		/// Marshal a call with zero to three arguments onto the UI thread; workers use them for
		/// every control update.
		/// </summary>
		private readonly Action<Delegate> Invoke;
		private readonly Action<Delegate, object> Invoke1;
		private readonly Action<Delegate, object, object> Invoke2;
		private readonly Action<Delegate, object, object, object> Invoke3;
		private readonly Form form;

		public EncodingConversion(DTE2 dte, VisualStudioProjectFiles[] files, Button buttonConvert, Button buttonContinue, Button buttonClose,
			ToolStripStatusLabel statusLabel, ComboBox comboBoxTarget,
			ToolStripProgressBar toolStripProgressBar, TreeView treeViewFiles,
			Action<Delegate> invoke, Action<Delegate, object> invoke1, Action<Delegate, object, object> invoke2, Action<Delegate, object, object, object> invoke3, Form form)
		{
			if (dte == null)
			{
				throw new ArgumentNullException(nameof(dte), nameof(EncodingConversion));
			}

			this.dte = dte;
			this.buttonClose = buttonClose;
			this.buttonContinue = buttonContinue;
			this.buttonConvert = buttonConvert;
			this.toolStripStatusLabel = statusLabel;
			this.comboBoxTarget = comboBoxTarget;
			this.toolStripProgressBar = toolStripProgressBar;
			this.treeViewFiles = treeViewFiles;
			this.Invoke = invoke;
			this.Invoke1 = invoke1;
			this.Invoke2 = invoke2;
			this.Invoke3 = invoke3;
			this.form = form;

			this.form.FormClosing += EncodingConversionTool_FormClosing;
			this.form.Load += EncodingConversionTool_Load;
			this.buttonConvert.Click += buttonConvert_Click;
			this.comboBoxTarget.SelectedIndexChanged += comboBoxTarget_SelectedIndexChanged;
			this.treeViewFiles.AfterCheck += treeViewFiles_AfterCheck;

			// Convert stays disabled until the analysis has finished and EnableButtons has run.
			this.buttonConvert.Enabled = false;
			this.buttonContinue.Visible = false;
			this.buttonClose.Visible = false;

			this.toolStripStatusLabel.Text = string.Empty;

			this.comboBoxTarget.DisplayMember = "Name";
			// Only single-byte encodings are offered as targets; the full list is kept for the
			// show-all entry.
			this.allEncodings.AddRange(Encoding.GetEncodings().Select(x => x.GetEncoding()).Where(x => x.IsSingleByte));

			// The initial list holds only encodings whose WebName contains "windows", plus a
			// sentinel entry with no Encoding that IsShowAll recognizes.
			List<EncodingItem> items = this.allEncodings.Where(x => x.WebName.ToLower().Contains("windows")).Select(x => new EncodingItem { Encoding = x, Name = x.EncodingName, CodePage = x.CodePage }).ToList();
			items.Add(new EncodingItem { Name = "[Show all available encodings]" });
			this.comboBoxTarget.Items.AddRange(items.ToArray());
			// Preselects the entry matching the system default code page; if none matches, nothing
			// is selected and EnableButtons keeps Convert disabled.
			this.comboBoxTarget.SelectedItem = items.FirstOrDefault(x => x.CodePage == Encoding.Default.CodePage);

			tokenSource = new CancellationTokenSource();
			CancellationToken token = tokenSource.Token;

			// Without lists, the solution is enumerated on a background task and projectsFilesRead
			// turns true only when that task ends; with lists, the queue is complete from the
			// start.
			if (files == null)
			{
				projectsFiles = new ConcurrentQueue<FileItem>();
				projectsFilesRead = false;
				tasks.Add(Task.Run(() => ReadProjectsFiles(), token));
			}
			else
			{
				projectsFiles = new ConcurrentQueue<FileItem>(files.SelectMany(x => x.Files.Select(y => new FileItem { FullName = y, ProjectName = x.UniqueProjectName })));
				projectsFilesRead = true;
				enableContinueButton = true;
			}

			projectsFilesAnalyzed = false;
		}

		private void ReadProjectsFiles()
		{
			GetProjectFiles(dte, projectsFiles);
			projectsFilesRead = true;
		}

		#region analyze files

		/// <summary>
		/// Named delegate types wrap the UI-thread methods so they can be handed to the Invoke
		/// actions, which take a Delegate.
		/// </summary>
		private delegate void AddTreeItemDelegate(FileItem item);

		private delegate void SetStatusDelegate(string text);

		private delegate void EnableConvertButtonDelegate();

		private void setStatus(string text)
		{
			toolStripStatusLabel.Text = text;
		}

		/// <summary>
		/// Runs on the worker task started at Load. While the queue is empty it sleeps 100 ms and
		/// polls again, so it ends only on cancellation or once every file has been enqueued and
		/// taken.
		/// </summary>
		private void AnalyzeFilesEncoding()
		{
			AddTreeItemDelegate addTreeItemDelegate = AddTreeItem;
			SetStatusDelegate setStatusDelegate = setStatus;
			EnableConvertButtonDelegate enableConvertButtonDelegate = EnableButtons;

			Invoke1(setStatusDelegate, "Analyzing files encoding...");

			while (!tokenSource.IsCancellationRequested && (!projectsFiles.IsEmpty || !projectsFilesRead)) //Make sure all projects and items are read before checking encoding, otherwise the loop could exit if the gui is faster (!projectsFilesRead ensures this)
			{
				if (projectsFiles.TryDequeue(out FileItem item))
				{
					Encoding encoding;

					// Files that are not multibyte are dropped without a tree node.
					if (ExtensionUtils.IsMultibyte(item.FullName, out encoding))
					{
						// Checked again after the file check, which can take time, so no node is
						// added once closing has begun.
						if (tokenSource.IsCancellationRequested)
						{
							return;
						}

						item.Converted = false;
						item.OriginalEncoding = encoding;
						// EnableButtons counts the list on the UI thread meanwhile.
						lock (filesToConvert)
						{
							filesToConvert.Add(item);
						}

						Invoke1(addTreeItemDelegate, item);
					}
				}
				else
				{
					System.Threading.Thread.Sleep(100);
				}
			}

			// For example, three finds give "3 files with multibyte encoding were found."
			if (!tokenSource.IsCancellationRequested)
			{
				if (filesToConvert.Count == 0)
				{
					Invoke1(setStatusDelegate, "No files with multibyte encoding were found.");
				}
				else
				{
					Invoke1(setStatusDelegate, filesToConvert.Count.ToString() + " files with multibyte encoding were found.");
				}
			}

			// Set before EnableButtons runs so the button state reflects the finished analysis;
			// this also happens after cancellation.
			projectsFilesAnalyzed = true;
			Invoke(enableConvertButtonDelegate);
		}

		#endregion

		#region convert files

		private delegate void IncrementProgressDelegate();

		private delegate void NodeFailedDelegate(TreeNode node, FileItem file, string error);

		private delegate void NodeSucceededDelegate(TreeNode node, FileItem file);

		private void incrementProgress()
		{
			toolStripProgressBar.Value++;
		}

		private void NodeFailed(TreeNode node, FileItem file, string error)
		{
			node.ForeColor = Color.Red;
			node.Text = file.DisplayName + " - " + error;
		}

		private void NodeSucceeded(TreeNode node, FileItem file)
		{
			node.Checked = false;
			node.ForeColor = Color.DarkGreen;
			node.Text = file.DisplayName;
		}

		/// <summary>
		/// Runs on a worker task; files[i] belongs to nodes[i]. A success marks the file Converted
		/// so EnableButtons no longer counts it, and unchecks its node; a failure shows the error
		/// in red and leaves the node checked for another attempt. The progress bar advances once
		/// per file either way. Cancellation returns early, skipping the final status and button
		/// update.
		/// </summary>
		private void ConvertFiles(FileItem[] files, TreeNode[] nodes, Encoding encoding)
		{
			SetStatusDelegate setStatusDelegate = setStatus;
			IncrementProgressDelegate incrementProgressDelegate = incrementProgress;
			NodeFailedDelegate nodeFailedDelegate = NodeFailed;
			NodeSucceededDelegate nodeConvertedDelegate = NodeSucceeded;
			EnableConvertButtonDelegate enableConvertButtonDelegate = EnableButtons;

			for (int i = 0; i < files.Length; i++)
			{
				// Checked once per file, so a file already being converted is finished first.
				if (tokenSource.IsCancellationRequested)
				{
					return;
				}

				string error;
				FileItem item = files[i];
				TreeNode node = nodes[i];

				if (Convert(item, encoding, out error))
				{
					item.Converted = true;
					Invoke2(nodeConvertedDelegate, node, item);
				}
				else
				{
					Invoke3(nodeFailedDelegate, node, item, error);
				}

				Invoke(incrementProgressDelegate);
			}

			Invoke1(setStatusDelegate, "Conversion complete");
			Invoke(enableConvertButtonDelegate);
		}

		#endregion

		#region events

		/// <summary>
		/// Converts the checked file nodes into the selected encoding on a worker task. The
		/// encoding is rebuilt with exception fallbacks so that a character the target can't
		/// represent makes Convert fail for that file. Project nodes carry no Tag and are skipped.
		/// The button stays disabled until ConvertFiles calls EnableButtons.
		/// </summary>
		private void buttonConvert_Click(object sender, EventArgs e)
		{
			EncodingItem item = comboBoxTarget.SelectedItem as EncodingItem;

			if (item != null)
			{
				Encoding encoding = Encoding.GetEncoding(item.Encoding.CodePage, new EncoderExceptionFallback(), new DecoderExceptionFallback());
				TreeNode[] nodes = Checked(treeViewFiles.Nodes).Where(x => x.Tag is FileItem).ToArray();

				if (nodes.Length != 0)
				{
					toolStripStatusLabel.Text = "Converting selected files to " + encoding.EncodingName;
					// With Maximum equal to the node count, the last incrementProgress fills the
					// bar.
					toolStripProgressBar.Maximum = nodes.Length;
					toolStripProgressBar.Value = 0;
					buttonConvert.Enabled = false;

					List<FileItem> files = new List<FileItem>(nodes.Length);
					List<TreeNode> treeNodes = new List<TreeNode>(nodes.Length);

					foreach (TreeNode node in nodes)
					{
						FileItem fileItem = node.Tag as FileItem;

						if (fileItem != null)
						{
							files.Add(fileItem);
							treeNodes.Add(node);
						}
					}

					// The lists are copied into arrays, so the worker gets inputs that the UI
					// thread doesn't touch afterwards.
					tasks.Add(Task.Run(() => ConvertFiles(files.ToArray(), treeNodes.ToArray(), encoding), tokenSource.Token));
				}
			}
		}

		/// <summary>
		/// Runs on the UI thread through Invoke1. Files are grouped under one root node per
		/// project, keyed by ProjectName; Find with false searches root nodes only, and a missing
		/// project node is created checked.
		/// </summary>
		private void AddTreeItem(FileItem item)
		{
			TreeNode[] found = treeViewFiles.Nodes.Find(item.ProjectName, false);
			TreeNode node = found.FirstOrDefault();

			if (node == null)
			{
				node = treeViewFiles.Nodes.Add(item.ProjectName, item.ProjectName);
				node.Checked = true;
			}

			TreeNode child = node.Nodes.Add(item.DisplayName);
			child.Tag = item;
			// Checking the child raises AfterCheck and thus EnableButtons; until the analysis
			// ends, projectsFilesAnalyzed is false and Convert stays disabled.
			child.Checked = true;

			if (!node.IsExpanded)
			{
				node.Expand();
			}
		}

		/// <summary>
		/// Cancels and waits for the worker tasks so none of them calls Invoke on a form that is
		/// being disposed; the form's messages are handled meanwhile, so a worker waiting in Invoke
		/// can finish.
		/// </summary>
		void EncodingConversionTool_FormClosing(object sender, FormClosingEventArgs e)
		{
			tokenSource.Cancel();
			while (!Task.WaitAll(tasks.ToArray(), 50))
				Application.DoEvents();
		}

		/// <summary>
		/// The analysis starts at Load, after the form's window exists, since its first step posts
		/// a status update through Invoke1.
		/// </summary>
		void EncodingConversionTool_Load(object sender, EventArgs e)
		{
			tasks.Add(Task.Run(() => AnalyzeFilesEncoding(), tokenSource.Token));
			form.BringToFront();
		}

		/// <summary>
		/// Choosing the sentinel entry replaces the list with every single-byte encoding and
		/// reselects the default code page.
		/// </summary>
		private void comboBoxTarget_SelectedIndexChanged(object sender, EventArgs e)
		{
			EncodingItem item = comboBoxTarget.SelectedItem as EncodingItem;

			if (item != null && item.IsShowAll)
			{
				comboBoxTarget.Items.Clear();

				EncodingItem[] items = allEncodings.Select(x => new EncodingItem { Encoding = x, Name = x.EncodingName, CodePage = x.CodePage }).ToArray();
				comboBoxTarget.Items.AddRange(items);
				comboBoxTarget.SelectedItem = items.FirstOrDefault(x => x.CodePage == Encoding.Default.CodePage);
			}

			// Before the analysis ends, it enables the buttons itself.
			if (projectsFilesAnalyzed)
			{
				EnableButtons();
			}
		}

		/// <summary>
		/// Guards the AfterCheck handler, because the Checked changes it makes raise AfterCheck
		/// again for the nodes they change.
		/// </summary>
		bool checking = false;

		private void treeViewFiles_AfterCheck(object sender, TreeViewEventArgs e)
		{
			if (checking)
			{
				return;
			}

			checking = true;

			// Checking a node checks its whole subtree; unchecking it also unchecks the subtree
			// and clears every checked ancestor.
			if (e.Node.Checked)
			{
				CheckDescendants(e.Node.Nodes, true);
			}
			else
			{
				CheckDescendants(e.Node.Nodes, false);
				UncheckParents(e.Node);
			}

			checking = false;
			EnableButtons();
		}

		/// <summary>
		/// Runs on the UI thread. When no found file is still unconverted (including when none were
		/// found), Convert is hidden and Continue or Close is shown. Otherwise Convert is enabled
		/// only after the analysis, with a target selected and at least one checked, unconverted
		/// file node; e.g. 3 found, 1 converted, none checked gives needed 2 and a disabled
		/// Convert.
		/// </summary>
		private void EnableButtons()
		{
			int needed;
			lock (filesToConvert)
			{
				needed = filesToConvert.Count(x => !x.Converted);
			}

			bool enableConvert = projectsFilesAnalyzed && comboBoxTarget.SelectedItem != null && Checked(treeViewFiles.Nodes).Any(x => x.Tag is FileItem && !((FileItem)x.Tag).Converted);

			if (needed == 0)
			{
				buttonConvert.Visible = false;

				if (enableContinueButton)
				{
					buttonContinue.Visible = true;
				}
				else
				{
					buttonClose.Visible = true;
				}
			}
			else
			{
				buttonConvert.Enabled = enableConvert;
			}
		}

		/// <summary>
		/// Yields the checked nodes depth-first in tree order. It also descends under unchecked
		/// nodes, so a checked file under an unchecked project is still included.
		/// </summary>
		private static IEnumerable<TreeNode> Checked(TreeNodeCollection c)
		{
			foreach (TreeNode node in c.OfType<TreeNode>())
			{
				if (node.Checked)
				{
					yield return node;
				}

				foreach (TreeNode descendant in Checked(node.Nodes))
				{
					yield return descendant;
				}
			}
		}

		/// <summary>
		/// Visits the whole subtree and sets Checked only on nodes whose state differs.
		/// </summary>
		private static void CheckDescendants(TreeNodeCollection c, bool check)
		{
			foreach (TreeNode node in c.OfType<TreeNode>())
			{
				if (node.Checked != check)
				{
					node.Checked = check;
				}

				CheckDescendants(node.Nodes, check);
			}
		}

		/// <summary>
		/// Walks up to the root, unchecking each checked ancestor on the way.
		/// </summary>
		private static void UncheckParents(TreeNode c)
		{
			if (c.Parent != null)
			{
				if (c.Parent.Checked)
				{
					c.Parent.Checked = false;
				}

				UncheckParents(c.Parent);
			}
		}

		#endregion

		/// <summary>
		/// Combo box entry shown by Name; an entry without an Encoding is the show-all sentinel.
		/// </summary>
		private class EncodingItem
		{
			public Encoding Encoding { get; set; }

			public int CodePage { get; set; }

			public string Name { get; set; }

			public bool IsShowAll => Encoding == null;
		}
	}

	/// <summary>
	/// Holds what the dialog and the silent path share: the file record, solution enumeration and
	/// per-file conversion.
	/// </summary>
	class EncodingConversionBase
	{
		protected class FileItem
		{
			public string ProjectName;
			public string FullName;
			public bool Converted;
			public Encoding OriginalEncoding;

			/// <summary>
			/// For example "a.h (Unicode (UTF-8))"; the name alone before the original encoding is
			/// known.
			/// </summary>
			public string DisplayName => OriginalEncoding != null ? FullName + " (" + OriginalEncoding.EncodingName + ")" : FullName;
		}

		/// <summary>
		/// Recurses into solution folders through their items' SubProject and collects projects
		/// whose Kind equals the fixed GUID; every other kind is ignored.
		/// </summary>
		private static void GetCorCppProjects(Project project, List<Project> list)
		{
			if (project.Kind == Constants.vsProjectKindSolutionItems)
			{
				if (project.ProjectItems != null)
				{
					foreach (ProjectItem item in project.ProjectItems)
					{
						if (item.Kind == Constants.vsProjectItemKindSolutionItems)
						{
							if (item.SubProject != null)
							{
								GetCorCppProjects(item.SubProject, list);
							}
						}
					}
				}
			}
			else if (project.Kind == "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
			{
				list.Add(project);
			}
		}

		/// <summary>
		/// Enqueues the header and source files of each collected project whose Object is a
		/// VCProject, tagging each with the project's UniqueName. Nothing happens when dte.Solution
		/// is null.
		/// </summary>
		protected static void GetProjectFiles(DTE2 dte, ConcurrentQueue<FileItem> projectsFiles)
		{
			if (dte.Solution != null)
			{
				List<Project> list = new List<Project>();

				foreach (Project project in dte.Solution.Projects)
				{
					GetCorCppProjects(project, list);
				}

				foreach (Project project in list)
				{
					VCProject vcp = project.Object as VCProject;

					if (vcp != null)
					{
						IVCCollection vcc = vcp.Files as IVCCollection;

						if (vcc != null)
						{
							foreach (VCFile file in vcc)
							{
								if (file.FileType == eFileType.eFileTypeCppHeader || file.FileType == eFileType.eFileTypeCppCode)
								{
									projectsFiles.Enqueue(new FileItem { FullName = file.FullPath, ProjectName = project.UniqueName });
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Renames the file to the first free name.bkN, rewrites the original path in the target
		/// encoding, then deletes the backup. If a step throws, the backup is put back in place of
		/// the file and the error text is returned.
		/// </summary>
		protected static bool Convert(FileItem file, Encoding targetEncoding, out string error)
		{
			error = string.Empty;
			string tempFile = string.Empty;

			try
			{
				string originalFile = string.Empty;

				// Picks the first free backup name: a.cpp.bk1, or a.cpp.bk2 if bk1 already exists,
				// and so on.
				int counter = 1;

				while (counter < int.MaxValue)
				{
					originalFile = file.FullName + ".bk" + counter;

					if (!File.Exists(originalFile))
					{
						break;
					}

					++counter;
				}

				if (counter == int.MaxValue)
				{
					return false;
				}

				File.Move(file.FullName, originalFile);
				// tempFile is set only after the move succeeds, so the restore in finally can run
				// only when a backup really exists; on success it has been deleted and the restore
				// is skipped.
				tempFile = originalFile;

				// The reader decodes the source using any byte order mark it finds; the writer
				// uses the target encoding, whose exception fallback throws
				// EncoderFallbackException on an unmappable character.
				using (StreamReader reader = new StreamReader(originalFile, true))
				{
					using (StreamWriter writer = new StreamWriter(file.FullName, false, targetEncoding))
					{
						int size;
						char[] buffer = new char[4096];

						// Copies in chunks of up to 4096 characters; ReadBlock returns 0 only at
						// the end of the stream.
						while ((size = reader.ReadBlock(buffer, 0, buffer.Length)) > 0)
						{
							writer.Write(buffer, 0, size);
						}

						writer.Close();
					}

					reader.Close();
				}

				File.Delete(originalFile);
			}
			catch (EncoderFallbackException ex)
			{
				error = "Could not convert the character '" + ex.CharUnknown + "'";
				return false;
			}
			catch (IOException ex)
			{
				error = ex.Message;
				return false;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
			finally
			{
				// The backup is still there only when the conversion failed.
				if (File.Exists(tempFile))
				{
					// Discards the partly written output and moves the backup back to the original
					// path.
					File.Delete(file.FullName);
					File.Move(tempFile, file.FullName);
				}
			}

			return true;
		}
	}

	/// <summary>
	/// Converts the given files into the system default code page without UI. A task enqueues the
	/// multibyte files while the calling thread converts them as they arrive. The first failed
	/// conversion stops the loop and returns that file's error.
	/// </summary>
	class EncodingConversionSilent : EncodingConversionBase
	{
		public static bool Convert(DTE2 dte, VisualStudioProjectFiles[] files, out string error)
		{
			error = string.Empty;
			// Exception fallbacks make an unmappable character fail the conversion instead of being
			// silently replaced.
			Encoding singleByte = Encoding.GetEncoding(Encoding.Default.CodePage, new EncoderExceptionFallback(), new DecoderExceptionFallback());

			// A default code page that is multibyte is refused, since the conversion target must
			// be single-byte.
			if (!singleByte.IsSingleByte)
			{
				error = string.Format("The default encoding '{0}' is not single byte. Unable to silently convert files.", Encoding.Default.EncodingName);
				return false;
			}

			ConcurrentQueue<FileItem> filesToConvert = new ConcurrentQueue<FileItem>();

			Task analyzeTask = Task.Run(() =>
			{
				foreach (VisualStudioProjectFiles project in files)
				{
					foreach (string file in project.Files)
					{
						Encoding encoding;

						if (ExtensionUtils.IsMultibyte(file, out encoding))
						{
							filesToConvert.Enqueue(new FileItem { FullName = file, Converted = false, OriginalEncoding = encoding, ProjectName = project.UniqueProjectName });
						}
					}
				}
			});

			// Polls every 1 ms and keeps going until the task has finished and the queue is
			// drained, so files enqueued just before the task completes are still converted.
			while (!analyzeTask.IsCompleted || !filesToConvert.IsEmpty)
			{
				FileItem item;

				if (filesToConvert.TryDequeue(out item))
				{
					if (!Convert(item, singleByte, out error))
					{
						return false;
					}
				}
				else
				{
					System.Threading.Thread.Sleep(1);
				}
			}

			// A failed analysis leaves files unchecked, so it fails the conversion.
			if (analyzeTask.IsFaulted)
			{
				// The task's AggregateException wraps what the analysis threw; its InnerException
				// carries the message returned here.
				error = analyzeTask.Exception.InnerException.Message;
				return false;
			}

			return true;
		}
	}
}
