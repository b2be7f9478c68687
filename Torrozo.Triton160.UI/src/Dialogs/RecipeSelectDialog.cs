using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace Torrozo.Triton160.UI.Dialogs
{
    /// <summary>
    /// Lists the recipes of the RT's recipe list XML; OK keeps the one selected.
    /// </summary>
    public class RecipeSelectDialog : Window
    {
        private readonly ListBox _list = new ListBox { Height = 300 };

        public RecipeSelectDialog(string recipeListXml)
        {
            Title = "Select Recipe";
            Width = 320;
            SizeToContent = SizeToContent.Height;
            _list.ItemsSource = XElement.Parse(recipeListXml).Elements().Select(x => (string)x.Attributes().First()).ToList();
            var ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(4) };
            ok.Click += (s, e) => DialogResult = _list.SelectedItem != null;
            var panel = new StackPanel();
            panel.Children.Add(_list);
            panel.Children.Add(ok);
            Content = panel;
        }

        public string SelectedRecipe => (string)_list.SelectedItem;
    }
}
