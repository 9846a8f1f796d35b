/*
 * Builds the tree of ranges shown for a precedents or dependents search and serves it to a tree
 * view through ITreeModel. A constructor picks the root: a single source becomes a SelectionRoot
 * that holds its own references, while more than one source range becomes a MultiRoot with a
 * collapsed source category and an expanded reference category. Process then files the found
 * references under that root, grouping ranges of other sheets into per-sheet categories, adds a
 * placeholder when nothing was found, sorts and counts recursively, and gathers the root highlight
 * areas. The current-worksheet fields set by the constructor drive both grouping and display text,
 * so a constructor must run before Process.
 */
using Aga.Controls.Tree;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MiteFen.Dependents {
    internal class TreeModel : ITreeModel {
        /// <summary>
        /// Base node that sorts and counts its subtree. Children are processed first so their Count
        /// is final before being summed; a category holding three RangeItems gets Count 3, and a
        /// count of 1234 is shown as "1,234".
        /// </summary>
        private class ModelItem : TreeItem {
            public virtual void Process() {
                foreach(ModelItem c in Children) {
                    c.Process();
                }
                Children.Sort(CompareItems);
                Count = Children.Sum(c => c.Count);
                DisplayCount = Count.ToString("#,##0");
            }

            /// <summary>
            /// Gathers highlight areas depth-first, so descendants' areas land in the list before
            /// this node's own.
            /// </summary>
            public void CollectHighlightAreas(List<ColoredRange> collection) {
                foreach(ModelItem c in Children) {
                    c.CollectHighlightAreas(collection);
                }

                collection.AddRange(HighlightAreas);
            }
        }

        private class Category : ModelItem {
            public int SortOrder { get; private set; }

            public Category(string name, int sortOrder, bool expanded) {
                Display = name;
                SortOrder = sortOrder;
                Expanded = expanded;
            }

            /// <summary>
            /// A sheet of another workbook is shown as "[Book]Sheet" and keeps the default
            /// SortOrder of 0. A sheet of the current workbook sorts by its tab index, which Excel
            /// numbers from 1, so those sheets follow other-book sheets. The current sheet is
            /// pinned to 0.
            /// </summary>
            public Category(Excel.Worksheet worksheet, TreeModel model) {
                Display = worksheet.Name;

                string name = worksheet.Parent.Name;
                if (name != model._currentWorkbookName) {
                    Display = "[" + name + "]" + Display;
                } else {
                    SortOrder = worksheet.Index;
                    if (SortOrder == model._currentWorksheetIndex) {
                        SortOrder = 0;
                    }
                }
            }
        }

        /// <summary>
        /// References is the node that receives found ranges; SelectionRoot points it at itself,
        /// and MultiRoot points it at a child category.
        /// </summary>
        private class Root : ModelItem {
            public TreeItem References { get; protected set; }
        }

        private class MultiRoot : Root {
            public TreeItem Sources { get; private set; }

            public MultiRoot(FastRangeStore sources, FastRange currentWorksheet, TreeModel model) {
                Display = "Multi-Selection";
                Sources = new Category("Source Ranges", 0, false);
                References = new Category(model.LaunchParams.LaunchType == LaunchType.Precedents ? "Precedent Ranges" : "Dependent Ranges", 1, true);
                Children.Add(Sources);
                Children.Add(References);
            }

            /// <summary>
            /// Only the two categories are processed; the root itself is neither sorted nor
            /// counted, so Sources stays above References.
            /// </summary>
            public override void Process() {
                foreach(ModelItem c in Children) {
                    c.Process();
                }
            }
        }

        private class SelectionRoot : Root {
            public SelectionRoot(Excel.Range selection) {
                Range = selection;
                // Setting References to this makes found ranges direct children of the root.
                References = this;
                Display = Helpers.RangeDisplayLocation(Range, RangeDisplayOption.LocalToSheet);
                FastRangeStore sources = new FastRangeStore(selection);
                IsSource = true;
                // Every area of the selection is highlighted in the root colour.
                HighlightAreas.AddRange(sources.Ranges.Select(r => new ColoredRange(r, Settings.HighlightColorRoot)));
            }
        }

        /// <summary>
        /// Leaf for one range. Its Count of 1 is what parent sums are built from, and its empty
        /// Process leaves it unsorted.
        /// </summary>
        private class RangeItem : ModelItem {
            public RangeItem(FastRange frange, bool isSource, TreeModel model) {
                FastRange = frange;
                Range = frange.ExcelRange;

                // An inaccessible range still gets a node and a count but adds no highlight area.
                if (Range == null) {
                    Display = "<Cannot access the range>";
                }  else {
                    RangeDisplayOption displayOption = RangeDisplayOption.ExternalWithBookName;
                    // A range on the current sheet is shown without sheet or book, one elsewhere in
                    // the same book is shown without the book, and anything else with its book name.
                    if (model._currentWorksheet.SheetId == frange.SheetId) {
                        displayOption = RangeDisplayOption.LocalToSheet;
                    } else if (model._currentWorksheet.BookId == frange.BookId) {
                        displayOption = RangeDisplayOption.LocalToBook;
                    }

                    Display = Helpers.RangeDisplayLocation(Range, displayOption);
                    HighlightAreas.Add(new ColoredRange(frange, isSource ? Settings.HighlightColorRoot : (model.LaunchParams.LaunchType == LaunchType.Precedents ? Settings.HighlightColorPrecedents : Settings.HighlightColorDependents)));
                }

                Count = 1;
                IsSource = isSource;
            }

            public override void Process() {}
        }

        /// <summary>
        /// Placeholder added only when a search produced no reference nodes. Precedent searches get
        /// an extra tooltip line about empty cells beyond the used range.
        /// </summary>
        private class NothingFoundItem : ModelItem {
            public NothingFoundItem(TreeModel model) {
                string relation = model.LaunchParams.LaunchType == LaunchType.Precedents ? "precedent" : "dependent";
                Display = string.Format("No {0}s found.", relation);
                ToolTip = string.Format("There may still be {0} cells through volatile funcitons such as OFFSET and INDIRECT.", relation);
                if(model.LaunchParams.LaunchType == LaunchType.Precedents) {
                    ToolTip += "\nThere may also be empty precedents cells beyond the used range of the worksheet.";
                }
            }

            public override void Process() {}
        }

        private List<TreeItem> _rootList;
        private TreeItem _root;

        private FastRange _currentWorksheet;
        private string _currentWorkbookName;
        private int _currentWorksheetIndex;

        /// <summary>
        /// Categories always sort after plain items and among themselves by SortOrder. Ranges sort
        /// row-major, by top edge Y and then left edge X: with both at Y=2, X=1 comes before X=5.
        /// Items without a FastRange compare as equal.
        /// </summary>
        private static int CompareItems(TreeItem x, TreeItem y) {
            if(x is Category) {
                if(!(y is Category)) {
                    return 1;
                }
                return (x as Category).SortOrder.CompareTo((y as Category).SortOrder);
            }
            if(y is Category) {
                return -1;
            }
            if(x.FastRange != null && y.FastRange != null) {
                if(x.FastRange.Rectangle.Y != y.FastRange.Rectangle.Y) {
                    return x.FastRange.Rectangle.Y.CompareTo(y.FastRange.Rectangle.Y);
                }
                return x.FastRange.Rectangle.X.CompareTo(y.FastRange.Rectangle.X);
            }
            return 0;
        }

        public bool Incomplete { get; set; }
        public bool HiddenSheets { get; set; }

        public TreeItem RootItem { get { return _root; } }
        public List<ColoredRange> RootHighlightAreas { get; private set; }
        /// <summary>
        /// Null unless the root is a MultiRoot.
        /// </summary>
        public TreeItem MultiRootSources { get { return (_root as MultiRoot)?.Sources; } }

        public FastRange CurrentWorksheet { get { return _currentWorksheet; } }
        public LaunchParams LaunchParams { get; private set; }

        /// <summary>
        /// The selection's sheet becomes the current worksheet, against which range display and
        /// grouping are judged.
        /// </summary>
        public TreeModel(LaunchParams launchParams, Excel.Range selection) {
            LaunchParams = launchParams;
            _currentWorksheet = new FastRange(selection);
            _currentWorksheetIndex = _currentWorksheet.Worksheet.Index;
            _currentWorkbookName = ((Excel.Workbook)_currentWorksheet.Worksheet.Parent).Name;

            _root = new SelectionRoot(selection);
            _rootList = new List<TreeItem> {
                _root
            };
        }

        public TreeModel(LaunchParams launchParams, FastRangeStore sources, FastRange currentWorksheet) {

            LaunchParams = launchParams;
            _currentWorksheet = currentWorksheet;
            _currentWorksheetIndex = _currentWorksheet.Worksheet.Index;
            _currentWorkbookName = ((Excel.Workbook)_currentWorksheet.Worksheet.Parent).Name;

            // With several source ranges they are filed under Sources right away, grouped like
            // references. A single source is handled exactly like a plain selection.
            if(sources.Count > 1) {
                _root = new MultiRoot(sources, currentWorksheet, this);
                AddRanges((_root as MultiRoot).Sources, sources, true);
            } else {
                _root = new SelectionRoot(sources.Ranges.FirstOrDefault().ExcelRange);
            }

            _rootList = new List<TreeItem> {
                _root
            };
        }

        /// <summary>
        /// Expected to be called once, after construction. References are added before the empty
        /// check, so the placeholder appears only when no node was added.
        /// </summary>
        public void Process(FastRangeStore references) {
            Root root = _root as Root;
            AddRanges(root.References, references, false);
            if(root.References.Children.Count == 0) {
                root.References.Children.Add(new NothingFoundItem(this));
            }
            root.Process();
            // For a single selection, RootHighlightAreas is the root's own list. For a
            // multi-selection it is collected from the source nodes only, leaving reference
            // highlights out.
            if(root is SelectionRoot) {
                RootHighlightAreas = root.HighlightAreas;
            } else if(root is MultiRoot) {
                RootHighlightAreas = new List<ColoredRange>();
                foreach(ModelItem c in (root as MultiRoot).Sources.Children) {
                    c.CollectHighlightAreas(RootHighlightAreas);
                }
            }
        }

        /// <summary>
        /// Ranges are grouped by sheet. The destination list is chosen when a sheet's first range
        /// is seen: ranges on the current sheet go straight into target, others into a new
        /// Category. That Category is appended after its ranges are added, so only non-current
        /// sheets get a category node.
        /// </summary>
        private void AddRanges(TreeItem target, FastRangeStore sources, bool isSource) {
            foreach(int sheetId in sources.SheetIds) {
                Category category = null;
                List<TreeItem> ranges = null;
                foreach(FastRange frange in sources.RangesOnSheet(sheetId)) {
                    if(ranges == null) {
                        if(sheetId == _currentWorksheet.SheetId) {
                            ranges = target.Children;
                        } else {
                            category = new Category(frange.Worksheet, this);
                            ranges = category.Children;
                        }
                    }
                    ranges.Add(new RangeItem(frange, isSource, this));
                }
                if(ranges != target.Children) {
                    target.Children.Add(category);
                }
            }
        }

        #region ============ ITreeModel methods ============

        public IEnumerable GetChildren(TreePath treePath) {
            // An empty path is the top level, which is the single-element root list, so the view
            // shows one top node.
            return treePath.IsEmpty() ? _rootList : (treePath.LastNode as TreeItem).Children;
        }

        public bool IsLeaf(TreePath treePath) {
            // A node is a leaf exactly when it has no children, so a category or root with
            // children can be expanded.
            return (treePath.LastNode as TreeItem).Children.Count == 0;
        }

        public event EventHandler<TreeModelEventArgs> NodesChanged;
        public event EventHandler<TreeModelEventArgs> NodesInserted;
        public event EventHandler<TreeModelEventArgs> NodesRemoved;
        public event EventHandler<TreePathEventArgs> StructureChanged;

        #endregion
    }
}
