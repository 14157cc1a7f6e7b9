using System;
using System.Windows;
using System.Windows.Media;

namespace Siemens.Common.UI.Utilities
{
    /// <summary>
    /// Searches of the visual tree.
    /// </summary>
    public static class VisualTreeHelperEx
    {
        /// <summary>
        /// The first descendant of parent (depth first) that is a T and matches the predicate,
        /// or null. The predicate is only called with T elements.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent, Func<DependencyObject, bool> predicate)
            where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T && predicate(child))
                    return (T)child;
                T found = FindVisualChild<T>(child, predicate);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
