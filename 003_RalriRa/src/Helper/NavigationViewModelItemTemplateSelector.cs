using RalriRa.Templates;
using RalriRa.ViewModels.Interfaces;
using Xamarin.Forms;

namespace RalriRa.Helper
{
    /// <summary>
    /// Picks the side menu cell by the entry's kind. The templates are created once, since a list
    /// must get the same template back for the same kind.
    /// </summary>
    public class NavigationViewModelItemTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate _textTemplate = new DataTemplate(typeof(TextNavigationItemView));
        private readonly DataTemplate _toggleTemplate = new DataTemplate(typeof(ToggleNavigationItemView));
        private readonly DataTemplate _dropdownTemplate = new DataTemplate(typeof(DropdownNavigationItemView));
        private readonly DataTemplate _groupsTemplate = new DataTemplate(typeof(GroupsTextNavigationItemView));

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            switch ((item as INavigationViewModelItem)?.NavigationType)
            {
                case NavigationItemTypes.TcpIpMode:
                case NavigationItemTypes.SupportMode:
                case NavigationItemTypes.RightLeftHandMode:
                    return _toggleTemplate;
                case NavigationItemTypes.Language:
                    return _dropdownTemplate;
                case NavigationItemTypes.Group:
                case NavigationItemTypes.Child:
                    return _groupsTemplate;
                default:
                    return _textTemplate;
            }
        }
    }
}
