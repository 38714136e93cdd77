/*
 * Common base for page view models. It binds to a page's navigation and its Appearing and
 * Disappearing events, keeps a table of commands keyed by name, and raises change notifications
 * for title, busy and load flags. Subclasses register commands with AddCommand in their
 * constructors and expose them through properties that call GetCommand, which finds the command by
 * the calling property's name. It also supplies iOS inset paddings, and it refreshes UserProfile
 * when the selected-user setting changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneRex
{
    public class BaseViewModel : ObservableObject
    {
        private string _title = string.Empty;
        private bool _isBusy;
        private bool _isNotBusy = true;
        private bool _canLoadMore;
        private bool _isLoaded;
        public Action OnLoad;
        public Action<object> OnClose;
        private bool _isFirstLoad = true;

        /// <summary>
        /// Keyed by property name. AddCommand overwrites an existing key, so a subclass that
        /// registers the same name replaces the base command.
        /// </summary>
        protected Dictionary<string, ICommand> Commands {get;}
        protected INavigation Navigation { get; }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // IsBusy and IsNotBusy set each other, and the inequality check ends the chain.
                // Setting IsBusy to true sets IsNotBusy to false, whose setter sets IsBusy to true
                // again; that value is already stored, so nothing more happens.
                if (_isBusy != value && SetProperty(ref _isBusy, value))
                {
                    IsNotBusy = !_isBusy;
                }
            }
        }

        public bool IsNotBusy
        {
            get => _isNotBusy;
            set
            {
                if (_isNotBusy != value && SetProperty(ref _isNotBusy, value))
                {
                    IsBusy = !_isNotBusy;
                }
            }
        }

        public bool CanLoadMore
        {
            get => _canLoadMore;
            set => SetProperty(ref _canLoadMore, value);
        }

        public bool IsLoaded
        {
            get => _isLoaded;
            set => SetProperty(ref _isLoaded, value);
        }

        public bool IsFirstLoad
        {
            get => _isFirstLoad;
            set => SetProperty(ref _isFirstLoad, value);
        }

        public Settings Settings => Settings.Current;

        public Utente UserProfile => DataManager.UserProfile;

        public Thickness NotchTopPadding
        {
            get
            {
                // On iOS, screens at least 800 units tall get 24 units of top inset. Every other
                // case, Android included, gets zero.
                if (Device.RuntimePlatform == Device.iOS && App.ScreenHeight >= 800)
                {
                    return new Thickness(0, 24, 0, 0);
                }
                return new Thickness(0);
            }
        }

        public Thickness NotchBottomPadding
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS && App.ScreenHeight >= 800)
                {
                    return new Thickness(0, 0, 0, 24);
                }
                return new Thickness(0);
            }
        }

        public Thickness NotchTopBottomPadding
        {
            get
            {
                if (Device.RuntimePlatform == Device.iOS && App.ScreenHeight >= 800)
                {
                    return new Thickness(0, 24, 0, 24);
                }
                return new Thickness(0);
            }
        }

        public DateTime Today => DateTime.Today;
        
        public ICommand UserProfileSelectedCommand => GetCommand();
        /// <summary>
        /// Unlike GetCommand, this indexer throws KeyNotFoundException if the entry is missing. It
        /// works because the constructor always registers the command.
        /// </summary>
        public ICommand OpenUrlCommand => Commands[nameof(OpenUrlCommand)];

        public BaseViewModel(Page page)
        {
            Commands = new Dictionary<string, ICommand>();
            // The page's events are subscribed here, so subclass OnAppearing and OnDisappearing
            // overrides run each time that page appears or disappears.
            Navigation = page.Navigation;
            page.Appearing += OnAppearing;
            page.Disappearing += OnDisappearing;
            
            AddCommand(nameof(UserProfileSelectedCommand), new Command(async () => await Navigation.OpenPageSingleClickAsync(new AccountPage())));
            AddCommand(nameof(OpenUrlCommand), new Command<object>(async url => await Utility.OpenUrl((string)url)));

            // The handler sits on the shared Settings.Current instance. When the selected user id
            // changes, bindings to UserProfile read DataManager.UserProfile again.
            Settings.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Settings.LastUtenzaSelectedSuggettId))
                {
                    OnPropertyChanged(nameof(UserProfile));
                }
            };
        }

        protected virtual void OnAppearing(object sender, EventArgs e)
        {
        }

        protected virtual void OnDisappearing(object sender, EventArgs e)
        {
        }

        protected void AddCommand(string commandName, Command command)
        {
            Commands[commandName] = command;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name; for example, the getter of
        /// LogoutCommand looks up "LogoutCommand". A name that was never registered returns null
        /// instead of throwing.
        /// </summary>
        protected ICommand GetCommand([CallerMemberName] string commandName = "")
        {
            if (!Commands.ContainsKey(commandName))
            {
                return null;
            }
            return Commands[commandName];
        }
    }
}
