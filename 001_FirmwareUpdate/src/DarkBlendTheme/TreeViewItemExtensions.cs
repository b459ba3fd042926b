/*
 * Computes a TreeViewItem's nesting depth by climbing the visual tree. GetParent skips the
 * non-item visuals between items, and GetDepth adds one for each item ancestor until GetParent
 * returns none.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace DarkBlendTheme
{
        /// <summary>
        /// Depth counts only TreeViewItem ancestors. An item directly under the TreeView is 0 and
        /// its child is 1.
        /// </summary>
        public static class TreeViewItemExtensions
        {
                public static int GetDepth(this TreeViewItem item)
                {
                        TreeViewItem parent;
                        if ((parent = GetParent(item)) != null)
                        {
                                return GetDepth(parent) + 1;
                        }
                        return 0;
                }

                private static TreeViewItem GetParent(TreeViewItem item)
                {
                        var parent = VisualTreeHelper.GetParent(item);

                        // The climb stops at the first TreeViewItem or TreeView. A TreeView, or
                        // running out of parents, yields null, which ends the recursion at depth
                        // 0.
                        while (!(parent is TreeViewItem || parent is TreeView))
                        {
                                if (parent == null) return null;

                                parent = VisualTreeHelper.GetParent(parent);
                        }

                        return parent as TreeViewItem;
                }
        }
}
