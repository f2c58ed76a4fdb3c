/*
 * Runs a help viewer that starts from a company name and a section id given on the command line.
 * At startup it merges a fixed list of XML files from the help folder next to the executable into
 * index.xml, builds a TreeView from that file, and opens the matching section's page in the
 * WebBrowser. Static fields carry the parsed settings from ParseArguments into MergeXML, tree
 * building and Navigate, so the constructor's order of steps matters. A hidden native window with
 * a replaced window procedure receives WM_SETTEXT messages. Each message carries a new id, which
 * brings the viewer forward and refocuses the tree. A startup failure shows a message and exits,
 * while a later navigation failure only shows an error.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;



namespace CynoNex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by ParseArguments and read by the static MergeXML, by Navigate and by the tree
        /// build, so they must be filled before those run. companyName also becomes the window
        /// title and the root node's text.
        /// </summary>
        public static string companyName = "";
        public static string helpDir = "";
        public static string indexFile = "";
        /// <summary>
        /// Section id to show: set from the command line at startup and overwritten by each text
        /// the message window receives.
        /// </summary>
        public static string id = "";
        /// <summary>
        /// The single root node, reused for the whole tree. Its AttributeInfo has an empty Id, and
        /// every lookup and title search starts here.
        /// </summary>
        private TreeViewItem treeRoot = new();

        public MainWindow()
        {
            InitializeComponent();

            // All startup steps share this one try. A bad argument, a missing XML file or a
            // missing start page all end in the fatal handler below.
            try
            {
                // Create message window to receive the help section commands from other processes
                MessageWindow.CreateCommunicationWindow((message) =>
                {
                    // Process the command on WPF main thread
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Bring the desktop window to the foreground
                        WindowHelper.BringToForeground(Application.Current.MainWindow);

                        // Set the help section specified by the Id
                        id = message;
                        // FocusTreeViewItem both picks a node and opens its page, so a missing
                        // page file surfaces here as an exception.
                        try
                        {
                            FocusTreeViewItem(id);
                        }
                        catch (Exception ex)
                        {
                            // A missing page is shown here and the viewer keeps running.
                            MessageBox.Show("An error occurred: " + ex.Message, "Runtime Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    });

                    return true;
                });

                // Extract arguments from the command line string
                string commandLine = Environment.CommandLine;
                // Working on the raw line keeps spaces inside the id, which ParseArguments takes
                // as everything after the first space of the part after the comma.
                string? arg = ExtractArguments(commandLine);

                // Validate arguments and parse them
                if (!string.IsNullOrWhiteSpace(arg))
                {
                    // For "QuareDor,1040/help/X Client Letter" this yields company "QuareDor" and
                    // id "Client Letter".
                    ParseArguments(arg);
                    // Shows the parsed company name, or the default when the argument had no
                    // comma.
                    Title = companyName;
                }
                else
                {
                    // Reached when there is no space after the executable path, or only blanks
                    // follow it. The fatal handler then shows this usage text and exits.
                    throw new Exception("Pass in a company name, path to XML, and id\nEXAMPLE: BelneRia.exe QuareDor,1040/help/IXREREL Client Letter");
                }

                // Concatenate all XML files into index.xml for the TreeView
                MergeXML();

                // Populate the tree with the merged XML contents
                PopulateTreeView();

                // Search the tree for id and open its HTML page in the WebBrowser
                FocusTreeViewItem(id);
            }
            catch (Exception e)
            {
                // Environment.Exit ends the process with code 1 once the message box is dismissed,
                // before the constructor returns.
                MessageBox.Show("An error occurred: " + e.Message, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Environment.CommandLine still begins with the executable path. For "\"C:\\App
        /// Dir\\x.exe\" QuareDor,1040/help/X Intro" this returns "QuareDor,1040/help/X Intro". An
        /// unquoted path is taken to end at its first space; an unclosed quote makes the whole line
        /// the path and yields "".
        /// </summary>
        private string? ExtractArguments(string commandLine)
        {
            // Skip a quoted executable path, which may contain spaces
            int searchStart = 0;
            // A leading quote marks a quoted executable path, so the search for the separating
            // space starts after the closing quote.
            if (commandLine.StartsWith('"'))
            {
                int closingQuote = commandLine.IndexOf('"', 1);
                searchStart = closingQuote == -1 ? commandLine.Length : closingQuote + 1;
            }

            // Find the first space, which separates the executable path from arguments
            int spaceIndex = commandLine.IndexOf(' ', searchStart);
            if (spaceIndex == -1)
            {
                return "";
            }
            // Trim drops extra blanks at both ends. For example, an unquoted "x.exe   A,b c "
            // gives "A,b c".
            return commandLine.Substring(spaceIndex + 1).Trim();
        }

        /// <summary>
        /// helpDir and indexFile always point at 1040\help under the executable's folder. Only the
        /// company and the id come from the argument. With no comma the defaults stay. With a comma
        /// but no space, e.g. "A,1040/help/X", the company becomes "A" and the id stays
        /// "Introduction".
        /// </summary>
        private void ParseArguments(string arg)
        {
            // Get the EXE directory where this code is running
            string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (exePath == null)
            {
                throw new Exception("Failed to get EXE path.");
            }
            string? exeDir = Path.GetDirectoryName(exePath);
            if (exeDir == null)
            {
                throw new Exception("Failed to get EXE directory.");
            }

            // Set defaults in case user doesn't pass any arguments, shouldn't ever happen
            companyName = "QuareDor";
            helpDir = Path.Combine(exeDir, "1040", "help");
            indexFile = Path.Combine(exeDir, "1040", "help", "index.xml");
            id = "Introduction";

            // Extract the company name and the id from the arguments
            string[] parts = arg.Split(',', 2);
            // The limit of 2 keeps later commas in the second part. For "A,b,c d" the company is
            // "A" and the id is "d".
            if (parts.Length == 2)
            {
                companyName = parts[0].Trim();
                // Only the first space splits here, so later spaces stay inside the id.
                string[] pathParts = parts[1].Trim().Split(' ', 2);
                if (pathParts.Length == 2)
                {
                    id = pathParts[1].Trim();
                }
            }

            // Verify the help directory exists
            if (!Directory.Exists(helpDir))
            {
                throw new DirectoryNotFoundException("Directory not found: " + helpDir);
            }
        }

        /// <summary>
        /// Loads the merged index.xml, clears the tree and adds treeRoot with the Root element's
        /// link. It then adds one subtree per child of Root. It must run after MergeXML, which
        /// writes that file and the Root link.
        /// </summary>
        private void PopulateTreeView()
        {
            XmlDocument xmlDocument = new();
            xmlDocument.Load(indexFile);

            XmlElement? domNode = xmlDocument.DocumentElement;

            if (domNode == null)
            {
                throw new Exception("Error: No root element found in the XML.");
            }

            // Clear the items from the ItemsControl
            if (ChapterTree.Items.Count > 0)
            {
                ChapterTree.Items.Clear();
            }

            // This is the link written into the Root start tag by MergeXML, and it becomes the
            // root node's page.
            string? link = domNode.GetAttribute("link");
            if (string.IsNullOrEmpty(link))
            {
                throw new Exception("No 'link' attribute found.");
            }

            // Because the root's Id is empty, an exact lookup for an empty id returns the root. It
            // starts expanded with the open-book icon.
            AttributeInfo ai = new("", companyName, link, true);
            treeRoot.Header = GetHeader(companyName, true, true);
            treeRoot.Tag = ai;
            treeRoot.IsExpanded = true;
            // Events raised by descendants also bubble to these handlers. Each handler decides
            // whether to act on them.
            treeRoot.Expanded += TreeElement_Expanded;
            treeRoot.Collapsed += TreeElement_Collapsed;
            treeRoot.Selected += TreeElement_Selected;

            ChapterTree.Items.Add(treeRoot);

            // Each child of Root must be an element. A comment or text node has no attribute
            // collection, so PopulateTree throws.
            foreach (XmlNode node in domNode.ChildNodes)
            {
                PopulateTree(node, treeRoot);
            }
        }

        /// <summary>
        /// Turns one element into a TreeViewItem that carries its AttributeInfo in Tag, appends it
        /// under parent, and recurses depth-first. The tree therefore mirrors the element nesting
        /// and the file order. Any element without title, link or id aborts the whole build, which
        /// at startup ends the program.
        /// </summary>
        private void PopulateTree(XmlNode domNode, TreeViewItem parent)
        {
            //<element title="US1040" link="Basic_Views/US_1040-2__2018_.htm#p1" id="US1040">

            // Extract attributes
            XmlAttributeCollection? attributes = domNode.Attributes;
            // XmlNode.Attributes is null for non-element nodes such as comments or text.
            if (attributes == null)
            {
                throw new Exception("Malformed XML. Failed to read attributes.");
            }
            XmlNode? attributeTitle = attributes.GetNamedItem("title");
            XmlNode? attributeLink = attributes.GetNamedItem("link");
            XmlNode? attributeId = attributes.GetNamedItem("id");

            // Ensure attributes are not null
            if (attributeTitle == null)
            {
                throw new ArgumentNullException(nameof(attributeTitle), "The 'title' attribute is missing.");
            }
            if (attributeLink == null)
            {
                throw new ArgumentNullException(nameof(attributeLink), "The 'link' attribute is missing.");
            }
            if (attributeId == null)
            {
                throw new ArgumentNullException(nameof(attributeId), "The 'id' attribute is missing.");
            }

            // Ensure attribute values are not null
            if (attributeTitle.Value == null)
            {
                throw new ArgumentNullException(nameof(attributeTitle), "The 'title' attribute value is missing.");
            }
            if (attributeLink.Value == null)
            {
                throw new ArgumentNullException(nameof(attributeLink), "The 'link' attribute value is missing.");
            }
            if (attributeId.Value == null)
            {
                throw new ArgumentNullException(nameof(attributeId), "The 'id' attribute value is missing.");
            }

            // HasChildren counts every child node, and it decides between the book and page icons.
            AttributeInfo ai = new(attributeId.Value, attributeTitle.Value, attributeLink.Value, domNode.ChildNodes.Count > 0);

            // Create a new TreeViewItem and set its Header and Tag
            TreeViewItem item = new();
            item.Header = GetHeader(ai.Title, ai.HasChildren, false);
            item.Tag = ai;
            item.IsExpanded = false;
            item.Expanded += TreeElement_Expanded;
            item.Collapsed += TreeElement_Collapsed;
            item.Selected += TreeElement_Selected;

            // Add the item to its parent
            parent.Items.Add(item);

            // Recursively add child nodes
            foreach (XmlNode childNode in domNode.ChildNodes)
            {
                PopulateTree(childNode, item);
            }
        }

        /// <summary>
        /// Runs a case-insensitive title search from treeRoot, including the root itself, and lists
        /// matches in tree order. Each list entry keeps its TreeViewItem in Tag for
        /// SearchResultsList_SelectionChanged. Blank input just clears the list.
        /// </summary>
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            string searchText = searchBox.Text;
            searchResultsList.Items.Clear();
            List<TreeViewItem> results = new();
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                SearchTreeViewItems(searchText, treeRoot, results);

                foreach (var result in results)
                {
                    var attrInfo = result.Tag as AttributeInfo;
                    if (attrInfo != null)
                    {
                        var resultItem = new ListBoxItem
                        {
                            Content = attrInfo.Title,
                            Tag = result
                        };

                        searchResultsList.Items.Add(resultItem);
                    }
                }
            }
            // Reached for blank input as well as for no matches. The placeholder is a TextBlock,
            // not a ListBoxItem, so selecting it does nothing.
            if (results.Count < 1)
            {
                searchResultsList.Items.Add(new TextBlock { Text = "No results found.", Margin = new Thickness(5) });

            }
        }

        /// <summary>
        /// Acts only on ListBoxItem entries whose Tag is a tree item. The placeholder and the empty
        /// selection left when the list is cleared fall through.
        /// </summary>
        private void SearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (searchResultsList.SelectedItem is ListBoxItem selectedItem)
            {
                if (selectedItem.Tag is TreeViewItem treeViewItem)
                {
                    var attrInfo = treeViewItem.Tag as AttributeInfo;
                    if (attrInfo != null)
                    {
                        treeViewItem.IsExpanded = true;
                        treeViewItem.Focus();

                        try
                        {
                            Navigate(attrInfo.Link!);
                        }
                        catch (Exception ex)
                        {
                            // A missing page is shown here and the viewer keeps running.
                            MessageBox.Show("An error occurred: " + ex.Message, "Runtime Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }

        private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Raising Click makes Enter run SearchButton_Click just as a button press does.
                searchButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }
        /// <summary>
        /// Rebuilds indexFile from scratch by copying the listed files line by line, in array
        /// order, between one new declaration and one Root element. The array order becomes the
        /// tree order, so in FindTreeViewItem a match from an earlier file wins.
        /// </summary>
        private static void MergeXML()
        {
            // Use Path.Combine to dynamically construct paths based on the helpDir
            string[] xmlFiles =
            [
                Path.Combine(helpDir, "Manual.xml"),
                Path.Combine(helpDir, "formhelpIndividualHeader.xml"),
                Path.Combine(helpDir, "formhelpus.xml"),
                Path.Combine(helpDir, "formhelpal.xml"),
                Path.Combine(helpDir, "formhelpar.xml"),
                Path.Combine(helpDir, "formhelpaz.xml"),
                Path.Combine(helpDir, "formhelpca.xml"),
                Path.Combine(helpDir, "formhelpco.xml"),
                Path.Combine(helpDir, "formhelpct.xml"),
                Path.Combine(helpDir, "formhelpdc.xml"),
                Path.Combine(helpDir, "formhelpde.xml"),
                Path.Combine(helpDir, "formhelpga.xml"),
                Path.Combine(helpDir, "formhelphi.xml"),
                Path.Combine(helpDir, "formhelpia.xml"),
                Path.Combine(helpDir, "formhelpid.xml"),
                Path.Combine(helpDir, "formhelpil.xml"),
                Path.Combine(helpDir, "formhelpin.xml"),
                Path.Combine(helpDir, "formhelpks.xml"),
                Path.Combine(helpDir, "formhelpky.xml"),
                Path.Combine(helpDir, "formhelpla.xml"),
                Path.Combine(helpDir, "formhelpma.xml"),
                Path.Combine(helpDir, "formhelpmd.xml"),
                Path.Combine(helpDir, "formhelpme.xml"),
                Path.Combine(helpDir, "formhelpmi.xml"),
                Path.Combine(helpDir, "formhelpmn.xml"),
                Path.Combine(helpDir, "formhelpmo.xml"),
                Path.Combine(helpDir, "formhelpms.xml"),
                Path.Combine(helpDir, "formhelpmt.xml"),
                Path.Combine(helpDir, "formhelpnc.xml"),
                Path.Combine(helpDir, "formhelpnd.xml"),
                Path.Combine(helpDir, "formhelpne.xml"),
                Path.Combine(helpDir, "formhelpnh.xml"),
                Path.Combine(helpDir, "formhelpnj.xml"),
                Path.Combine(helpDir, "formhelpnm.xml"),
                Path.Combine(helpDir, "formhelpny.xml"),
                Path.Combine(helpDir, "formhelpoh.xml"),
                Path.Combine(helpDir, "formhelpok.xml"),
                Path.Combine(helpDir, "formhelpor.xml"),
                Path.Combine(helpDir, "formhelppa.xml"),
                Path.Combine(helpDir, "formhelpri.xml"),
                Path.Combine(helpDir, "formhelpsc.xml"),
                Path.Combine(helpDir, "formhelptn.xml"),
                Path.Combine(helpDir, "formhelput.xml"),
                Path.Combine(helpDir, "formhelpva.xml"),
                Path.Combine(helpDir, "formhelpvt.xml"),
                Path.Combine(helpDir, "formhelpwa.xml"),
                Path.Combine(helpDir, "formhelpwi.xml"),
                Path.Combine(helpDir, "formhelpwv.xml"),
                Path.Combine(helpDir, "formhelpIndividualFooter.xml"),
                Path.Combine(helpDir, "formhelpcomn.xml"),
                Path.Combine(helpDir, "formhelpBusinessHeader.xml"),
                Path.Combine(helpDir, "formhelpcrpcomn.xml"),
                Path.Combine(helpDir, "formhelpcrpcus.xml"),
                Path.Combine(helpDir, "formhelpcrpsus.xml"),
                Path.Combine(helpDir, "formhelpcrppus.xml"),
                Path.Combine(helpDir, "formhelpcrpfus.xml"),
                Path.Combine(helpDir, "formhelpcrpxus.xml"),
                Path.Combine(helpDir, "formhelpcrpal.xml"),
                Path.Combine(helpDir, "formhelpcrpar.xml"),
                Path.Combine(helpDir, "formhelpcrpaz.xml"),
                Path.Combine(helpDir, "formhelpcrpca.xml"),
                Path.Combine(helpDir, "formhelpcrpco.xml"),
                Path.Combine(helpDir, "formhelpcrpct.xml"),
                Path.Combine(helpDir, "formhelpcrpdc.xml"),
                Path.Combine(helpDir, "formhelpcrpde.xml"),
                Path.Combine(helpDir, "formhelpcrpfl.xml"),
                Path.Combine(helpDir, "formhelpcrpga.xml"),
                Path.Combine(helpDir, "formhelpcrphi.xml"),
                Path.Combine(helpDir, "formhelpcrpia.xml"),
                Path.Combine(helpDir, "formhelpcrpid.xml"),
                Path.Combine(helpDir, "formhelpcrpil.xml"),
                Path.Combine(helpDir, "formhelpcrpin.xml"),
                Path.Combine(helpDir, "formhelpcrpks.xml"),
                Path.Combine(helpDir, "formhelpcrpky.xml"),
                Path.Combine(helpDir, "formhelpcrpla.xml"),
                Path.Combine(helpDir, "formhelpcrpma.xml"),
                Path.Combine(helpDir, "formhelpcrpmd.xml"),
                Path.Combine(helpDir, "formhelpcrpme.xml"),
                Path.Combine(helpDir, "formhelpcrpmi.xml"),
                Path.Combine(helpDir, "formhelpcrpmn.xml"),
                Path.Combine(helpDir, "formhelpcrpmo.xml"),
                Path.Combine(helpDir, "formhelpcrpms.xml"),
                Path.Combine(helpDir, "formhelpcrpmt.xml"),
                Path.Combine(helpDir, "formhelpcrpnc.xml"),
                Path.Combine(helpDir, "formhelpcrpnd.xml"),
                Path.Combine(helpDir, "formhelpcrpne.xml"),
                Path.Combine(helpDir, "formhelpcrpnh.xml"),
                Path.Combine(helpDir, "formhelpcrpnj.xml"),
                Path.Combine(helpDir, "formhelpcrpnm.xml"),
                Path.Combine(helpDir, "formhelpcrpny.xml"),
                Path.Combine(helpDir, "formhelpcrpoh.xml"),
                Path.Combine(helpDir, "formhelpcrpok.xml"),
                Path.Combine(helpDir, "formhelpcrpor.xml"),
                Path.Combine(helpDir, "formhelpcrppa.xml"),
                Path.Combine(helpDir, "formhelpcrpri.xml"),
                Path.Combine(helpDir, "formhelpcrpsc.xml"),
                Path.Combine(helpDir, "formhelpcrptn.xml"),
                Path.Combine(helpDir, "formhelpcrptx.xml"),
                Path.Combine(helpDir, "formhelpcrput.xml"),
                Path.Combine(helpDir, "formhelpcrpva.xml"),
                Path.Combine(helpDir, "formhelpcrpvt.xml"),
                Path.Combine(helpDir, "formhelpcrpwi.xml"),
                Path.Combine(helpDir, "formhelpcrpwv.xml"),
                Path.Combine(helpDir, "formhelpBusinessFooter.xml"),
            ];

            // Check if there are any XML files
            if (xmlFiles.Length == 0)
            {
                throw new Exception("No XML files provided.");
            }

            // Create or overwrite the output file
            using StreamWriter writer = new(indexFile, false, Encoding.GetEncoding("ISO-8859-1"));
            // Write the XML declaration and the root element's start tag
            writer.WriteLine("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>");
            // PopulateTreeView reads this link as the root node's page.
            writer.WriteLine("<Root link=\"Manual1.htm\">");

            // Each listed file must exist. FileStream throws on a missing one, and at startup that
            // is fatal.
            foreach (var file in xmlFiles)
            {
                // Open the file with shared read access to prevent locking
                using FileStream fs = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                using StreamReader reader = new(fs, Encoding.GetEncoding("ISO-8859-1"));
                string? line;
                // Filtering works on whole lines: any line containing a declaration or a Root tag
                // is dropped entirely. Source files must therefore keep those tags on lines of
                // their own. All other lines are copied unchanged.
                while ((line = reader.ReadLine()) != null)
                {
                    // Skip lines that contain the XML declaration, root element start tag, or root element end tag
                    if (line.Contains("<Root") || line.Contains("<?xml") || line.Contains("</Root"))
                    {
                        continue;
                    }

                    // Write all other lines to the output file
                    writer.WriteLine(line);
                }
            }

            // Write the root element's end tag at the end of the output file
            writer.WriteLine("</Root>");

        }

        /// <summary>
        /// Builds a new icon-and-text panel each time, so handlers replace a node's Header instead
        /// of editing it. When useBook is false the page icon is used whatever isExpanded is. When
        /// it is true the open book shows if expanded and the closed book otherwise.
        /// </summary>
        private static StackPanel GetHeader(string text, bool useBook, bool isExpanded)
        {
            string icoName = "help_page.gif";
            if (useBook)
            {
                if (isExpanded)
                {
                    icoName = "help_obook.gif";
                }
                else
                {
                    icoName = "help_book.gif";
                }
            }

            // Icons are read from the icons folder under the application's base directory.
            string iconPath = Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "icons", icoName);

            // Create the Image and TextBlock controls
            Image image = new()
            {
                Source = new BitmapImage(new Uri(iconPath, UriKind.Absolute)),
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 5, 0) // Add some spacing between icon and text
            };

            // Create a StackPanel to host the icon and text
            StackPanel panel = new()
            {
                Orientation = Orientation.Horizontal
            };

            TextBlock textBlock = new()
            {
                Text = text,
            };

            // Add the Image and TextBlock to the StackPanel
            panel.Children.Add(image);
            panel.Children.Add(textBlock);

            return panel;
        }

        /// <summary>
        /// Expanded bubbles, and there is no OriginalSource check here. When a nested item expands,
        /// this also runs for each ancestor, setting it expanded with an open-book header.
        /// </summary>
        private void TreeElement_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                AttributeInfo? attrInfo = item.Tag as AttributeInfo;
                if (attrInfo != null)
                {
                    item.IsExpanded = true;
                    item.Header = GetHeader(attrInfo.Title, attrInfo.HasChildren, true);
                }
            }
        }

        /// <summary>
        /// The OriginalSource check limits the closed icon to the item that actually collapsed. A
        /// bubbled Collapsed event leaves its ancestors' icons alone.
        /// </summary>
        private void TreeElement_Collapsed(object sender, RoutedEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                var attrInfo = item.Tag as AttributeInfo;
                if (attrInfo != null)
                {
                    var originalItem = e.OriginalSource as TreeViewItem;
                    if (originalItem != null && originalItem == sender)
                    {
                        item.Header = GetHeader(attrInfo.Title, attrInfo.HasChildren, false);
                    }
                }
            }

        }

        /// <summary>
        /// Selected also bubbles, so the OriginalSource check lets only the newly selected item
        /// navigate, not each of its ancestors. A missing page is reported without closing the
        /// viewer.
        /// </summary>
        private void TreeElement_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TreeViewItem item)
                {
                    var attrInfo = item.Tag as AttributeInfo;
                    if (attrInfo != null)
                    {
                        var originalItem = e.OriginalSource as TreeViewItem;
                        if (originalItem != null && originalItem == sender)
                        {
                            Navigate(attrInfo.Link!);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred: " + ex.Message, "Runtime Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// The fragment is cut only for the existence check; the browser gets the file's URI with
        /// the fragment put back, so it can jump to the anchor (a plain path string would escape
        /// '#' into the file name). For "Basic_Views/a.htm#p1" the check is on
        /// "Basic_Views/a.htm" under helpDir. A rooted link makes Path.Combine ignore helpDir. A
        /// missing file throws; callers decide how to report it.
        /// </summary>
        private void Navigate(string link)
        {
            // Remove anchor fragment
            string uri = Path.Combine(helpDir, link);
            string path = uri;

            int hashIndex = path.IndexOf('#');
            if (hashIndex != -1)
            {
                path = path.Substring(0, hashIndex);
            }

            // Check if the file exists
            if (!File.Exists(path))
            {
                throw new Exception($"The file '{path}' does not exist.");
            }

            // Navigate to the file
            webBrowser.Navigate(new Uri(new Uri(path).AbsoluteUri + uri.Substring(path.Length)));
        }

        /// <summary>
        /// Picks a node in four steps: an exact Id match, else the first Id containing id, else an
        /// exact match on the first 4 characters of an id of 8 or more, else the root. For
        /// "ABCDEFGH" the third step looks for "ABCD". A shorter id just repeats the exact search
        /// and falls to the root. The chosen node is expanded, focused and opened, and Navigate's
        /// exception passes to the caller.
        /// </summary>
        private void FocusTreeViewItem(string id)
        {
            TreeViewItem? treeViewItem = FindTreeViewItem(id, treeRoot, true);
            if (treeViewItem == null)
            {
                treeViewItem = FindTreeViewItem(id, treeRoot, false);
                if (treeViewItem == null)
                {
                    id = id.Length >= 8 ? id.Substring(0, 4) : id;
                    treeViewItem = FindTreeViewItem(id, treeRoot, true);
                    if (treeViewItem == null)
                    {
                        treeViewItem = treeRoot;
                    }
                }
            }
            if (treeViewItem != null)
            {
                treeViewItem.IsExpanded = true;
                treeViewItem.Focus();
                AttributeInfo? attrInfo = treeViewItem.Tag as AttributeInfo;
                if (attrInfo != null)
                {
                    Navigate(attrInfo.Link!);
                }
            }
        }

        /// <summary>
        /// Depth-first preorder search that returns the first node whose Id equals id (ordinal,
        /// case-sensitive) or, when isExactMatch is false, contains it. The root's Id is empty, so
        /// an empty id returns the root in both modes.
        /// </summary>
        private TreeViewItem? FindTreeViewItem(string id, TreeViewItem parent, bool isExactMatch)
        {
            var ai = parent.Tag as AttributeInfo;
            if (ai != null)
            {
                if (isExactMatch ? ai.Id!.Equals(id) : ai.Id!.Contains(id))
                {
                    return parent;
                }
            }
            foreach (TreeViewItem child in parent.Items)
            {
                var result = FindTreeViewItem(id, child, isExactMatch);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds parent and then its subtree, in order, whenever a Title contains title ignoring
        /// case. Lowering title again on recursive calls changes nothing after the first call.
        /// </summary>
        private void SearchTreeViewItems(string title, TreeViewItem parent, List<TreeViewItem> results)
        {
            title = title.ToLower();
            var ai = parent.Tag as AttributeInfo;
            if (ai != null && ai.Title!.ToLower().Contains(title))
            {
                results.Add(parent);
            }
            foreach (TreeViewItem child in parent.Items)
            {
                SearchTreeViewItems(title, child, results);
            }

        }
    }

    /// <summary>
    /// Creates one hidden window through user32 and replaces its window procedure. WM_SETTEXT
    /// messages sent to that window are handed as text to a callback on the WPF dispatcher. All of
    /// its state is held in static fields.
    /// </summary>
    public class MessageWindow
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, WndProcDelegate newProc);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Name given to the hidden window at creation. It stays fixed because CustomWndProc
        /// consumes WM_SETTEXT.
        /// </summary>
        private static readonly string WINDOW_GUID = "86779984-88E8-4a31-A38A-917610BA403C";
        /// <summary>
        /// Index that tells SetWindowLongPtr to replace the window procedure.
        /// </summary>
        private const int GWL_WNDPROC = -4;
        private const int WM_DESTROY = 0x0002;
        private const int WM_SETTEXT = 0x000C; // Carries the help section id as text

        private static IntPtr hWndMessageWindow;
        /// <summary>
        /// The window's procedure before replacement. Every message except WM_SETTEXT is forwarded
        /// to it.
        /// </summary>
        private static IntPtr oldWndProc;
        delegate IntPtr WndProcDelegate(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Held in a static field so the delegate whose function pointer user32 keeps is not
        /// garbage collected while the window exists.
        /// </summary>
        private static WndProcDelegate newWndProc = CustomWndProc;
        /// <summary>
        /// Null until CreateCommunicationWindow runs. Until then WM_SETTEXT is consumed with no
        /// action.
        /// </summary>
        private static Func<string, bool>? messageCallback;

        /// <summary>
        /// The window belongs to the calling thread, here the WPF UI thread in MainWindow's
        /// constructor, so its messages arrive through that thread's message loop.
        /// </summary>
        public static IntPtr CreateCommunicationWindow(Func<string, bool> onMessageReceived)
        {
            // Store the message callback that will process message received from inter-process calls
            messageCallback = onMessageReceived;

            // Create a message window
            IntPtr hInstance = GetModuleHandle(null);
            // A STATIC window with no styles, zero size and no parent is never shown; it only
            // receives messages.
            hWndMessageWindow = CreateWindowEx(
                0, "STATIC", WINDOW_GUID, // Built-in window class, window name
                0,                        // No styles
                0, 0, 0, 0,               // x, y, width, height (not visible)
                IntPtr.Zero,              // No parent window
                IntPtr.Zero,              // No menu
                hInstance,                // Application instance
                IntPtr.Zero);             // No extra data

            if (hWndMessageWindow == IntPtr.Zero)
            {
                throw new Exception("Failed to create message-only window.");
            }

            // Set the custom window procedure (WndProc)
            oldWndProc = SetWindowLongPtr(hWndMessageWindow, GWL_WNDPROC, newWndProc);

            return hWndMessageWindow;
        }

        /// <summary>
        /// Answers WM_SETTEXT itself and returns zero without calling the old procedure, so the
        /// text goes to the callback instead of becoming the window title. lParam is read as a
        /// null-terminated ANSI string.
        /// </summary>
        private static IntPtr CustomWndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == WM_SETTEXT)
            {
                string? receivedMessage = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(lParam);
                if (messageCallback != null)
                {
                    // Process the callback in a manner suitable for the execution context (in this case a wpf application)
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        messageCallback.Invoke(receivedMessage!);
                    });
                }
                return IntPtr.Zero; // Message handled
            }
            else if (msg == WM_DESTROY)
            {
                // Handle the WM_DESTROY message
                DestroyWindow(hWnd);
            }

            // Call the original window procedure for other messages
            return CallWindowProc(oldWndProc, hWnd, msg, wParam, lParam);
        }

    }

    /// <summary>
    /// Restores a minimized WPF window and asks Windows to make it the foreground window. It is
    /// called when a new section id arrives.
    /// </summary>
    public static class WindowHelper
    {
        private const int SW_RESTORE = 9;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// WindowInteropHelper returns a zero handle until the WPF window has its native window, so
        /// this only works once the window has been created.
        /// </summary>
        public static void BringToForeground(Window window)
        {
            // Retrieve the window handle from the Window object
            IntPtr hWnd = new WindowInteropHelper(window).Handle;

            // If the window is minimized, restore it first
            if (IsIconic(hWnd))
            {
                ShowWindow(hWnd, SW_RESTORE);
            }

            // Bring the window to the foreground
            SetForegroundWindow(hWnd);
        }
    }

}
