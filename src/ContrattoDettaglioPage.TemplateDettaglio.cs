/*
 * Builds, in code, the item template that shows one contract's details: a header with icon and
 * supply type, captioned fields, an offer box with optional dates, and action buttons.
 * CreateContrattoTemplate wraps CreateContrattoView in a DataTemplate, so each templated item gets
 * its own view tree whose bindings resolve against that item. Small static helpers produce caption
 * labels, value labels and fields styled through dynamic resources. The buttons take their
 * commands from the page's own BindingContext and pass the item as parameter, while most rows bind
 * their visibility to boolean properties on the item.
 */
using Xamarin.Forms;

using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContrattoDettaglioPage : ContentPage
    {
        /// <summary>
        /// Runs on every size allocation, not once: it stores the small Button font size in the
        /// app-wide "AMSize" resource, so styles reading it dynamically refresh, and zeroes the
        /// scroll view margin.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            Application.Current.Resources["AMSize"] = Device.GetNamedSize(NamedSize.Small, typeof(Button));
            scrollView.Margin = new Thickness(0, 0, 0, 0);
        }

        private DataTemplate CreateContrattoTemplate()
        {
            // Passing the factory method rather than a built view lets the DataTemplate call
            // CreateContrattoView for each item it materializes, so no view is shared between
            // items.
            return new DataTemplate(CreateContrattoView);
        }

        /// <summary>
        /// Returns object to fit the factory signature DataTemplate expects. All paths here are
        /// relative to the item set as BindingContext, except the buttons' command bindings.
        /// </summary>
        private object CreateContrattoView()
        {
            var content = new StackLayout { Padding = 20, BackgroundColor = Color.White };

            var icon = new Image();
            icon.SetBinding(Image.SourceProperty, "Icon");
            var tipoFornitura = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            tipoFornitura.SetBinding(Label.TextProperty, "TipoFornitura.TipoFornitura");
            tipoFornitura.SetBinding(Label.TextColorProperty, "Color");
            var header = new StackLayout { Orientation = StackOrientation.Horizontal };
            header.Children.Add(icon);
            header.Children.Add(new StackLayout { Spacing = 0, Children = { tipoFornitura } });
            content.Children.Add(header);

            var intestatario = CreateValueLabel("IntestatarioContratto");
            intestatario.FontSize = 20;
            content.Children.Add(CreateField("INTESTATO A", intestatario));

            var numeroContratto = CreateValueLabel("IdContratto");
            numeroContratto.FontSize = 20;
            content.Children.Add(CreateField("NUMERO CONTRATTO", numeroContratto));

            var offertaCaption = CreateCaptionLabel("OFFERTA");
            // Caption and offer frame are bound to the same HasOfferta flag, so they appear and
            // disappear together.
            offertaCaption.SetBinding(VisualElement.IsVisibleProperty, "HasOfferta");
            content.Children.Add(offertaCaption);

            var titolo = CreateValueLabel("TipoFornitura.Offerta.Titolo");
            titolo.SetBinding(Label.TextColorProperty, "Color");
            var offertaInfo = new StackLayout
            {
                Spacing = 0,
                Children = { titolo, CreateValueLabel("TipoFornitura.Offerta.MercatoRiferimento") }
            };

            var attivazione = new StackLayout
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    CreateCaptionLabel("ATTIVATA IL"),
                    CreateValueLabel("TipoFornitura.Offerta.DataAttivazione", "{0:d}")
                }
            };
            // StartAndExpand lets this block take the spare width, pushing the expiry block to the
            // right end; each date block hides on its own flag.
            attivazione.SetBinding(VisualElement.IsVisibleProperty, "HasDataAttivazioneOfferta");

            var scadenza = new StackLayout
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.End,
                Children =
                {
                    CreateCaptionLabel("SCADE IL"),
                    CreateValueLabel("TipoFornitura.Offerta.DataScadenza", "{0:d}")
                }
            };
            scadenza.SetBinding(VisualElement.IsVisibleProperty, "HasDataScadenzaOfferta");

            var dateOfferta = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { attivazione, scadenza }
            };

            var offertaFrame = new Frame
            {
                Padding = 0,
                BorderColor = Color.FromHex("#D1D0D8"),
                HasShadow = false,
                Content = new StackLayout
                {
                    Padding = new Thickness(15, 13),
                    Children = { offertaInfo, dateOfferta }
                }
            };
            offertaFrame.SetBinding(VisualElement.IsVisibleProperty, "HasOfferta");
            content.Children.Add(offertaFrame);

            // These contract dates use a fixed day/month/year pattern, while the offer dates above
            // use "{0:d}", the current culture's short date.
            content.Children.Add(CreateField("DATA INIZIO", CreateValueLabel("DataInizio", "{0:dd/MM/yyyy}")));
            content.Children.Add(CreateField("DATA FINE", CreateValueLabel("DataScadenza", "{0:dd/MM/yyyy}"), "HasDataScadenza"));
            // PDR and POD both show NumeroPdr; only the caption changes, selected by IsGas or
            // IsLuce.
            content.Children.Add(CreateField("PDR", CreateValueLabel("NumeroPdr"), "IsGas"));
            content.Children.Add(CreateField("POD", CreateValueLabel("NumeroPdr"), "IsLuce"));
            content.Children.Add(CreateField("MATRICOLA CONTATORE", CreateValueLabel("MatricolaContatore"), "IsLuceOGas"));
            // "{0:0.##}" drops trailing zeros and keeps at most two decimals: 3.0 gives "3kW",
            // 4.456 gives "4.46kW".
            content.Children.Add(CreateField("POTENZA IMPEGNATA", CreateValueLabel("PotenzaImp", "{0:0.##}kW"), "IsLuce"));
            content.Children.Add(CreateField("ULTIMA LETTURA", CreateValueLabel("UltimaLettura", "{0:0.##}"), "HasDataUltimaLettura"));

            content.Children.Add(new BoxView
            {
                Margin = new Thickness(0, 3),
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.Center,
                Color = Color.FromHex("#DDDDDD")
            });

            content.Children.Add(CreateActionButton("ESEGUI AUTOLETTURA", "EseguiAutoletturaCommand", "CanSendAutolettura"));
            content.Children.Add(CreateActionButton("VISUALIZZA AUTOLETTURE", "VisualizzaAutolettureCommand", "IsGas"));
            // Renew and activate share RinnovaOffertaCommand; only the caption differs, chosen by
            // IsRinnovabile or IsAttivabile.
            content.Children.Add(CreateActionButton("RINNOVA OFFERTA", "RinnovaOffertaCommand", "IsRinnovabile"));
            content.Children.Add(CreateActionButton("ATTIVA OFFERTA", "RinnovaOffertaCommand", "IsAttivabile"));
            content.Children.Add(CreateActionButton("VARIA POTENZA", "VariaPotenzaCommand", "IsVariaPotenzaAvailable"));
            content.Children.Add(CreateActionButton("DISDICI CONTRATTO", "DisdiciContrattoCommand", "IsDisdettaAvailable"));
            content.Children.Add(CreateActionButton("CAMBIA RESIDENZA", "CambiaResidenzaCommand", "IsVariaResidenzaAvailable"));

            // The 3-unit padding with a background bound to Color draws a colored border around
            // the white content.
            var root = new StackLayout { Padding = 3 };
            root.SetBinding(VisualElement.BackgroundColorProperty, "Color");
            root.Children.Add(content);
            return root;
        }

        private static Label CreateCaptionLabel(string text)
        {
            var label = new Label { Text = text };
            // A dynamic resource, unlike a static one, re-applies the style if the
            // "DefaultLabelStyle" entry is replaced at runtime.
            label.SetDynamicResource(VisualElement.StyleProperty, "DefaultLabelStyle");
            return label;
        }

        private static Label CreateValueLabel(string path, string stringFormat = null)
        {
            var label = new Label();
            label.SetDynamicResource(VisualElement.StyleProperty, "BlueLabelStyle");
            // With a null stringFormat the bound value is shown without formatting.
            label.SetBinding(Label.TextProperty, path, stringFormat: stringFormat);
            return label;
        }

        private static StackLayout CreateField(string caption, Label value, string visibilityPath = null)
        {
            var field = new StackLayout { Spacing = 1 };
            // Without a visibility path the field is always shown.
            if (visibilityPath != null)
                field.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
            field.Children.Add(CreateCaptionLabel(caption));
            field.Children.Add(value);
            return field;
        }

        private Button CreateActionButton(string text, string commandName, string visibilityPath)
        {
            var button = new Button();
            // The page is the binding source, so "BindingContext." plus the name resolves to a
            // command on the page's context rather than on the item.
            button.SetBinding(Button.CommandProperty, new Binding("BindingContext." + commandName, source: this));
            // "." passes the item itself, so one shared command knows which contract was tapped.
            button.SetBinding(Button.CommandParameterProperty, ".");
            button.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
            button.SetDynamicResource(VisualElement.StyleProperty, "BlueButtonStyle");
            button.Text = text;
            return button;
        }
    }
}
