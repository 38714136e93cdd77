// Stand-in for the phone's display and touch screen: draws the visible page (or the alert, picker
// dialog or popup over it) as lines of text, and numbers what a finger could act on, so a typed
// "tap 3" finds the element. Runs on the UI thread only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace LanneRex.Phone
{
    /// <summary>Something on the screen one can act on, with the number shown beside it.</summary>
    public sealed class Target
    {
        public int Number { get; internal set; }
        /// <summary>button, imagebutton, tap, entry, editor, switch, checkbox, picker, date, item, tab.</summary>
        public string Kind { get; internal set; }
        public string Text { get; internal set; }
        public Element Element { get; internal set; }
        /// <summary>For a collection item: the item and its collection view.</summary>
        public object Item { get; internal set; }
        public SelectableItemsView Owner { get; internal set; }
        public override string ToString() => $"[{Number}] {Text}";
    }

    public sealed class Rendering
    {
        public string Text { get; internal set; }
        public IReadOnlyList<Target> Targets { get; internal set; }
    }

    internal sealed class Screen
    {
        // Item views made from a collection's template, kept while the item stays in the collection.
        private readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> _itemViews = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();

        private sealed class Ctx
        {
            public readonly List<(int Depth, string Text)> Lines = new List<(int, string)>();
            public readonly List<Target> Targets = new List<Target>();
            public int Depth;

            public void Line(string text) => Lines.Add((Depth, text));

            public Target Add(string kind, string text, Element element)
            {
                var target = new Target { Number = Targets.Count + 1, Kind = kind, Text = text, Element = element };
                Targets.Add(target);
                Lines.Add((Depth, $"[{target.Number}] {text}"));
                return target;
            }
        }

        public Rendering Render(Phone phone)
        {
            var c = new Ctx();
            var chain = phone.VisibleChain();
            var popup = phone.TopPopup;
            var inner = chain.LastOrDefault();

            if (inner == null)
            {
                c.Line("(blank screen)");
                return Finish(c, phone);
            }

            string title = string.IsNullOrEmpty(inner.Title) ? inner.GetType().Name : $"{inner.Title} ({inner.GetType().Name})";
            c.Line($"══ {title}{(inner.IsBusy ? " (busy)" : "")} ══");

            foreach (var page in chain)
            {
                if (page is NavigationPage nav && nav.StackDepth > 1 && NavigationPage.GetHasBackButton(nav.CurrentPage)
                    && NavigationPage.GetHasNavigationBar(nav.CurrentPage))
                    c.Line("< back");
                if (page is TabbedPage tabbed)
                {
                    var tabs = new StringBuilder("tabs:");
                    int i = 0;
                    foreach (var child in tabbed.Children)
                    {
                        i++;
                        tabs.Append(' ').Append(i).Append(' ').Append(child.Title ?? child.GetType().Name);
                        if (child == tabbed.CurrentPage)
                            tabs.Append('*');
                        if (i < tabbed.Children.Count)
                            tabs.Append(" |");
                    }
                    c.Line(tabs.ToString());
                }
            }

            // An alert, an open picker or a popup replaces the page content in the text, where a
            // phone would draw it over the page. Only one of them is shown, checked in that order.
            var alert = phone.CurrentAlert;
            if (alert != null)
            {
                c.Line("── alert ──");
                if (!string.IsNullOrEmpty(alert.Title)) c.Line(alert.Title);
                if (!string.IsNullOrEmpty(alert.Message)) c.Line(alert.Message);
                if (alert.Accept != null)
                    c.Line($"yes = {alert.Accept} | no = {alert.Cancel}");
                else
                    c.Line($"ok = {alert.Cancel}");
                return Finish(c, phone);
            }

            var picker = phone.OpenPicker;
            if (picker != null)
            {
                c.Line("── picker ──");
                RenderPicker(picker, c);
                c.Line("(pick N INDEX, or back)");
                return Finish(c, phone);
            }

            if (popup != null)
            {
                c.Line($"── popup {popup.GetType().Name} ──");
                Walk(popup, c);
                return Finish(c, phone);
            }

            Walk(inner, c);
            return Finish(c, phone);
        }

        private static Rendering Finish(Ctx c, Phone phone)
        {
            var text = new StringBuilder();
            foreach (var (depth, line) in c.Lines)
            {
                // Each depth level indents two spaces, and a multi-line text keeps its line's
                // indent on every part.
                var indent = new string(' ', depth * 2);
                foreach (var part in line.Replace("\r", "").Split('\n'))
                    text.Append(indent).Append(part).Append('\n');
            }
            // Notices from the phone come after the screen, each in parentheses.
            foreach (var notice in phone.Notices)
                text.Append("(").Append(notice).Append(")\n");
            return new Rendering { Text = text.ToString(), Targets = c.Targets };
        }

        private void Walk(Element e, Ctx c)
        {
            if (e == null)
                return;
            if (e is VisualElement ve && !ve.IsVisible)
                return;
            if (e is View view && !(view is Button) && !(view is ImageButton) && Taps(view).Any())
            {
                Group(c, "tap", view, null, null, () => WalkInner(view, c));
                return;
            }
            WalkInner(e, c);
        }

        private static IEnumerable<TapGestureRecognizer> Taps(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>();

        /// <summary>
        /// A tappable view or a collection item: one numbered line with its texts when it holds
        /// nothing else to act on, else a numbered header with its content indented below.
        /// </summary>
        private static void Group(Ctx c, string kind, Element element, object item, SelectableItemsView owner, Action content)
        {
            var target = new Target { Number = c.Targets.Count + 1, Kind = kind, Element = element, Item = item, Owner = owner };
            c.Targets.Add(target);
            int lineStart = c.Lines.Count, targetsBefore = c.Targets.Count, depth = c.Depth;
            c.Depth++;
            content();
            c.Depth = depth;
            var inner = c.Lines.Skip(lineStart).Select(l => l.Text.Trim()).Where(t => t.Length > 0).ToList();
            string mark = kind == "item" ? "•" : "▸";
            // A group holding no other target collapses into one numbered line of its texts joined
            // by " · ". For example, labels "Total" and "12" become "[4] • Total · 12".
            if (c.Targets.Count == targetsBefore)
            {
                c.Lines.RemoveRange(lineStart, c.Lines.Count - lineStart);
                var text = string.Join(" · ", inner);
                if (!text.Any(char.IsLetterOrDigit))
                    text = (text + " " + (ImageName(element) ?? "(empty)")).Trim();
                target.Text = $"{mark} {text}";
                c.Lines.Add((depth, $"[{target.Number}] {target.Text}"));
            }
            else
            {
                var plain = c.Lines.Skip(lineStart).Select(l => l.Text.Trim()).FirstOrDefault(t => t.Length > 0 && !t.StartsWith("["));
                target.Text = $"{mark} {plain ?? (kind == "item" ? "item" : "tap area " + ImageName(element))}".TrimEnd();
                c.Lines.Insert(lineStart, (depth, $"[{target.Number}] {target.Text}"));
            }
        }

        private static string ImageName(Element element)
        {
            var image = element is Image i ? i : (element as Element)?.Descendants().OfType<Image>().FirstOrDefault(x => x.IsVisible);
            return image?.Source is FileImageSource file ? $"(image {file.File})" : null;
        }

        private void WalkInner(Element e, Ctx c)
        {
            // Only the types below are drawn. Any other element, such as an Image, Slider or
            // TimePicker, draws nothing unless a tap gesture makes it a target.
            switch (e)
            {
                case Label label:
                    var text = LabelText(label);
                    if (!string.IsNullOrWhiteSpace(text))
                        c.Line(text);
                    break;
                case InputView field when field.IsReadOnly:
                    c.Line($"{(string.IsNullOrEmpty(field.Placeholder) ? "" : field.Placeholder + ": ")}{Shown(field.Text, (field as Entry)?.IsPassword == true)}");
                    break;
                case Entry entry:
                    c.Add("entry", $"entry{Named(entry)}: {Shown(entry.Text, entry.IsPassword)}{Disabled(entry)}", entry);
                    break;
                case Editor editor:
                    c.Add("editor", $"editor{Named(editor)}: {Shown(editor.Text, false)}{Disabled(editor)}", editor);
                    break;
                case Button button:
                    c.Add("button", $"[ {button.Text} ]{Disabled(button)}", button);
                    break;
                case ImageButton imageButton:
                    c.Add("imagebutton", $"[ image {(imageButton.Source as FileImageSource)?.File ?? "?"} ]{Disabled(imageButton)}", imageButton);
                    break;
                case Switch toggle:
                    c.Add("switch", $"switch{Caption(toggle)}: {(toggle.IsToggled ? "on" : "off")}{Disabled(toggle)}", toggle);
                    break;
                case CheckBox check:
                    c.Add("checkbox", $"checkbox{Caption(check)}: {(check.IsChecked ? "[x]" : "[ ]")}{Disabled(check)}", check);
                    break;
                case Picker picker:
                    RenderPicker(picker, c);
                    break;
                case DatePicker date:
                    c.Add("date", $"date{Caption(date)}: {date.Date:yyyy-MM-dd}{Disabled(date)}", date);
                    break;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                        c.Line("(loading…)");
                    break;
                case ItemsView items:
                    RenderItems(items, c);
                    break;
                case ScrollView scroll:
                    Walk(scroll.Content, c);
                    break;
                case ContentView content:
                    Walk(content.Content, c);
                    break;
                case ContentPage page:
                    Walk(page.Content, c);
                    break;
                case Layout layout:
                    foreach (var child in ((IElementController)layout).LogicalChildren)
                        Walk(child, c);
                    break;
            }
        }

        private static void RenderPicker(Picker picker, Ctx c)
        {
            var options = string.Join(" | ", picker.Items.Select((item, i) => $"{i}: {item}"));
            var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "-";
            var title = string.IsNullOrEmpty(picker.Title) ? Caption(picker) : $" ({picker.Title})";
            c.Add("picker", $"picker{title}: {selected}  {{{options}}}{Disabled(picker)}", picker);
        }

        private void RenderItems(ItemsView items, Ctx c)
        {
            var source = items.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            var views = _itemViews.GetOrCreateValue(items);
            // Views whose item has left the source are dropped, matched by reference or Equals, so
            // an item that comes back gets a new view.
            foreach (var stale in views.Keys.Where(k => !source.Any(s => ReferenceEquals(s, k) || Equals(s, k))).ToList())
            {
                items.RemoveLogicalChild(views[stale]);
                views.Remove(stale);
            }
            if (source.Count == 0)
            {
                if (items.EmptyView is string emptyText)
                    c.Line(emptyText);
                else if (items.EmptyView is View emptyView)
                    Walk(emptyView, c);
                else if (items.EmptyViewTemplate != null)
                    Walk(items.EmptyViewTemplate.CreateContent() as View, c);
                return;
            }
            var selectable = items as SelectableItemsView;
            // Every item gets a view, not just those that would fit on screen, so a long list is
            // drawn in full, unlike a scrolling CollectionView.
            foreach (var item in source)
            {
                if (!views.TryGetValue(item, out var view))
                {
                    view = MakeItemView(items, item);
                    views[item] = view;
                }
                if (selectable != null && selectable.SelectionMode != SelectionMode.None)
                    Group(c, "item", view, item, selectable, () => Walk(view, c));
                else
                {
                    c.Line("•");
                    c.Depth++;
                    Walk(view, c);
                    c.Depth--;
                }
            }
        }

        private static View MakeItemView(ItemsView items, object item)
        {
            var template = items.ItemTemplate;
            if (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, items);
            View view;
            if (template == null)
                view = new Label { Text = item?.ToString() };
            else
            {
                var content = template.CreateContent();
                view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
            }
            view.BindingContext = item;
            items.AddLogicalChild(view);
            return view;
        }

        internal static string LabelText(Label label)
        {
            string text = label.FormattedText != null
                ? string.Concat(label.FormattedText.Spans.Select(s => s.Text))
                : label.Text;
            if (text != null && label.TextType == TextType.Html)
                text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", ""));
            if (text != null && label.TextTransform == TextTransform.Uppercase) text = text.ToUpperInvariant();
            if (text != null && label.TextTransform == TextTransform.Lowercase) text = text.ToLowerInvariant();
            return text?.Trim();
        }

        private static string Shown(string text, bool password) =>
            string.IsNullOrEmpty(text) ? "_" : password ? new string('•', text.Length) : text;

        private static string Disabled(VisualElement element) => element.IsEnabled ? "" : " (disabled)";

        /// <summary>
        /// A caption for a control: the nearest label before it in its layout, else the one after
        /// it, looking one layout up when its own has none (a control wrapped in a frame).
        /// </summary>
        private static string Caption(View view)
        {
            Element current = view;
            // The search climbs at most three levels. At each level the nearest earlier sibling
            // label wins, then the nearest later one, so a label nested inside a sibling layout is
            // never found.
            for (int level = 0; level < 3 && current?.Parent != null; level++, current = current.Parent)
            {
                if (!(current.Parent is Layout layout))
                    continue;
                var siblings = ((IElementController)layout).LogicalChildren;
                int index = siblings.IndexOf(current);
                foreach (var i in Enumerable.Range(0, index).Reverse().Concat(Enumerable.Range(index + 1, siblings.Count - index - 1)))
                {
                    if (siblings[i] is Label label && label.IsVisible)
                    {
                        var text = LabelText(label);
                        if (!string.IsNullOrEmpty(text))
                            return $" ({(text.Length > 40 ? text.Substring(0, 40) + "…" : text)})";
                    }
                }
            }
            return "";
        }

        private static string Named(InputView input) =>
            string.IsNullOrEmpty(input.Placeholder) ? Caption(input) : $" ({input.Placeholder})";
    }
}
