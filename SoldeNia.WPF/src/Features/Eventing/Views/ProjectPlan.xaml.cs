/*
 * A project tree control that turns preview mouse-down clicks into the selected DirectoryNode of a
 * ProjectPlanVM. Clicks that land on an expand or collapse toggle leave the selection alone.
 * FindParent climbs the visual tree from the clicked element to find both the enclosing
 * TreeViewItem and any toggle. NewDirectoryCmd is a bindable command property that defaults to
 * null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.ViewModels;

namespace SoldeNia.WPF.Features.Eventing.Views
{
    public partial class ProjectPlan : UserControl
    {
        public static readonly DependencyProperty NewDirectoryCmdProperty = DependencyProperty.Register(
            nameof(NewDirectoryCmd),
            typeof(System.Windows.Input.ICommand),
            typeof(ProjectPlan),
            new PropertyMetadata(null));

        public System.Windows.Input.ICommand NewDirectoryCmd
        {
            get => (System.Windows.Input.ICommand)GetValue(NewDirectoryCmdProperty);
            set => SetValue(NewDirectoryCmdProperty, value);
        }

        public ProjectPlan()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the nearest element of type T, starting with the child itself. It returns null
        /// when none is found despite the non-nullable return type, so callers use ?. on the
        /// result.
        /// </summary>
        private static T FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T parent)
                    return parent;
                child = VisualTreeHelper.GetParent(child);
            }

            return null!;
        }

        private void TreeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Does nothing unless the DataContext is a ProjectPlanVM.
            if (DataContext is not ProjectPlanVM vm)
                return;

            // OriginalSource is the innermost element hit, such as text inside an item template.
            // If it is not a DependencyObject, source is null and both searches below return null.
            var source = e.OriginalSource as DependencyObject;

            // Find the TreeViewItem that was actually clicked
            var clickedItem = FindParent<TreeViewItem>(source);

            // Find the expander toggle if present
            var toggle = FindParent<System.Windows.Controls.Primitives.ToggleButton>(source);

            // Clicks outside any item, or on an item whose data is not a DirectoryNode, leave the
            // selection unchanged.
            var dir = clickedItem?.DataContext as DirectoryNode;

            if (dir == null)
                return;

            // If the click came from the arrow/toggle, don't change selection.
            if (toggle != null)
            {
                // The toggle handles expanding itself, and the event is not marked handled, so it
                // still reaches the toggle.
                Console.WriteLine("Clicked expand/collapse for " + dir.Name);
                return;
            }

            // Otherwise, select this node.
            vm.SelectedNode = dir;
            // The event is left unhandled here as well, so the TreeView's own selection handling
            // still runs after this.
            Console.WriteLine("Clicked item itself: " + dir.Name);
        }
    }
}
