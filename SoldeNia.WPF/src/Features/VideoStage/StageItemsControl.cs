/*
 * Wraps each generated stage item in a StageItemContainer whose content stretches to fill it, so a
 * templated tile takes the container's full size. Items that are already StageItemContainers serve
 * as their own containers.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldeNia.WPF.Features.VideoStage
{
    public sealed class StageItemsControl : ItemsControl
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new StageItemContainer();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is StageItemContainer;
        }
    }

    public sealed class StageItemContainer : ContentControl
    {
        public StageItemContainer()
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
        }
    }
}
