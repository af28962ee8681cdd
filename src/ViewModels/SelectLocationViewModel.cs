/*
 * Builds and filters the server-location lists for the location page. RefreshServerList groups
 * SettingsHelper.ServersList into Country objects by country code and keeps only servers whose
 * server_status is 1. It then either fills the empty live tree in servers or merges into it in
 * place, rebuilds Tags, tops up the flat lists and raises change notifications. The Servers,
 * RecommendedServers, RecentServers and FavoriteServers getters apply the current search text,
 * favourites flag and tag index on every read, so the filter setters only need to raise
 * notifications. The TreeView and page given to the constructor are used to expand a lone filtered
 * country and to add tag sections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Calrivel.Classes;
using Calrivel.Extensions;
using Calrivel.Models;
using Calrivel.Resources;
using Calrivel.VPN;
using Calrivel.Views;

namespace Calrivel.ViewModels
{
    class SelectLocationViewModel : INotify, INotifyPropertyChanged
    {
        public event Action<Server> OnServerSelect;
        public event Action OnServerListRefresh;
        public StaticStrings AppStrings => StaticStrings.GetInstance(this);

        /// <summary>
        /// These backing lists are filled by RefreshServerList through AddIfNotInList, which only
        /// adds. recommendedServers gets servers with Recommended above 0, while allServers and
        /// favoriteServers get every server, and the favourite check happens only when
        /// FavoriteServers is read.
        /// </summary>
        public ObservableCollection<Server> recommendedServers = new ObservableCollection<Server>();
        public ObservableCollection<Server> recentServers = new ObservableCollection<Server>();
        public ObservableCollection<Server> favoriteServers = new ObservableCollection<Server>();
        public ObservableCollection<Server> allServers = new ObservableCollection<Server>();

        public ObservableCollection<Server> AllServers
        {
            get => allServers;
            set
            {
                allServers = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<Server> RecommendedServers
        {
            get
            {
                // Each read builds a new collection of recommended servers that pass the filters,
                // in ascending Recommended order. For example, values 3, 1, 2 come out as 1, 2, 3.
                ObservableCollection<Server> showingRecommendedServerList = new ObservableCollection<Server>();
                List<Server> recommendedServerList = new List<Server>();
                foreach(Server server in recommendedServers)
                {
                    if (MatchesCurrentFilters(server, ShowOnlyFavorites))
                        recommendedServerList.Add(server);
                }
                recommendedServerList.Sort(delegate (Server a, Server b)
                {
                    return a.Recommended.CompareTo(b.Recommended);
                });
                foreach (Server server in recommendedServerList)
                {
                    showingRecommendedServerList.Add(server);
                }

                return showingRecommendedServerList;
            }
        }

        public ObservableCollection<Server> RecentServers 
        {
            get
            {
                // The same collection is cleared and refilled on each read, following the order of
                // ids in SettingsHelper.RecentServers. The search for an id stops at its first
                // match, and an id with no filtered match in the live tree is skipped.
                recentServers.Clear();
                foreach(Int64 id in SettingsHelper.RecentServers)
                {
                    var found = false;
                    foreach (Country country in servers)
                    {
                        foreach (Server server in country.Servers)
                        {
                            if (server.ID == id && MatchesCurrentFilters(server, ShowOnlyFavorites))
                            {
                                recentServers.Add(server);
                                found = true;
                                break;
                            }
                        }
                        if (found)
                            break;
                    }
                }
                return recentServers; 
            }
        }

        public ObservableCollection<Server> FavoriteServers
        {
            get
            {
                ObservableCollection<Server> favServerList = new ObservableCollection<Server>();
                // This passes true, so only favourites that match the search and tag are shown,
                // whatever ShowOnlyFavorites says.
                foreach (Server server in favoriteServers)
                {
                    if (MatchesCurrentFilters(server, true))
                        favServerList.Add(server);
                }

                return favServerList;
            }
        }

        /// <summary>
        /// The name test trims and lower-cases the search text, so " Par " matches "Paris 2", and
        /// an empty search matches every name. Unlike Servers, this method does not check the
        /// country name.
        /// </summary>
        private bool MatchesCurrentFilters(Server server, bool onlyFavorites)
        {
            // With a tag selected, a server that lacks that exact tag is rejected even if its name
            // matches.
            if (currentTag != 0)
            {
                foreach (string tag in server.Tags)
                {
                    if (tag == Tags[currentTag - 1])
                    {
                        if (server.Name.ToLower().Contains(SearchFilter.Trim().ToLower()))
                        {
                            if (onlyFavorites)
                            {
                                if (server.IsFavourite)
                                    return true;
                                else
                                    return false;
                            }
                            else
                                return true;
                        }
                        else return false;
                    }
                }
                return false;
            }
            else
            {
                if (server.Name.ToLower().Contains(SearchFilter.Trim().ToLower()))
                {
                    if (onlyFavorites)
                    {
                        if (server.IsFavourite)
                            return true;
                        else
                            return false;
                    }
                    else
                        return true;
                }
                else return false;
            }
        }

        bool allserversExpanded = true;
        public bool AllServersExpanded {         
            get => allserversExpanded;

            set 
            { 
                allserversExpanded = value; 
                OnPropertyChanged(); 
            }
        }

        /// <summary>
        /// Duplicates are detected by ID, not by reference, so a server that is already listed
        /// keeps its first entry.
        /// </summary>
        private void AddIfNotInList(Server servertoadd, ObservableCollection<Server> serverlist)
        {
            bool notInList = true;
            foreach(Server server in serverlist)
            {
                if (server.ID == servertoadd.ID)
                {
                    notInList = false;
                    break;
                }
            }
            if(notInList)
                serverlist.Add(servertoadd);
        }

        /// <summary>
        /// This reads all four filtered lists, so it also triggers their side effects:
        /// RecentServers is rebuilt, and a single-country Servers result schedules tree expansion.
        /// </summary>
        public Visibility NoResults => (Servers.Count + RecommendedServers.Count + RecentServers.Count + FavoriteServers.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Scratch list reused by the Servers getter and cleared at the start of each filtered
        /// read.
        /// </summary>
        List<Country> filteredservers;
        /// <summary>
        /// Live country tree that RefreshServerList builds and merges into.
        /// </summary>
        public ObservableCollection<Country> servers;

        public ObservableCollection<Country> Servers
        {
            get
            {
                // With no search text, no favourites flag and no tag, the live tree itself is
                // returned, so changes made to it in place reach bindings.
                if (SearchFilter.Trim() == "" && ShowOnlyFavorites == false && currentTag == 0)
                    return servers;

                filteredservers.Clear();
                foreach (Country country in servers)
                {
                    bool countrymatches = false;
                    bool servermatches = false;
                    // This local shadows the servers field inside the loop body and collects the
                    // matching servers of one country.
                    var servers = new List<Server>();
                    // A country whose name contains the search text lets all of its servers pass
                    // the text test, but the favourites and tag rules still apply to each server.
                    if (country.Name.ToLower().Contains(SearchFilter.Trim().ToLower()))
                        countrymatches = true;
                    foreach (Server server in country.Servers)
                    {
                        if (ShowOnlyFavorites == false || server.IsFavourite)
                        {
                            if (currentTag != 0)
                            {
                                foreach (string tag in server.Tags)
                                {
                                    if (tag == Tags[currentTag - 1])
                                    {
                                        if (countrymatches || server.Name.ToLower().Contains(SearchFilter.Trim().ToLower()))
                                        {
                                            servers.Add(server);
                                            servermatches = true;
                                        }
                                        break;
                                    }
                                }

                            }
                            else
                            {
                                if (countrymatches || server.Name.ToLower().Contains(SearchFilter.Trim().ToLower()))
                                {
                                    servers.Add(server);
                                    servermatches = true;
                                }
                            }
                        }
                    }
                    servers.Sort(delegate (Server a, Server b)
                    {
                        return a.Name.CompareTo(b.Name);
                    });

                    // Only countries with at least one matching server are shown. The filtered
                    // list is assigned to a clone, so the country in the live tree keeps all of
                    // its servers.
                    if (servermatches)
                    {
                        var filteredCountry = country.Clone();
                        filteredCountry.Servers = servers;
                        filteredservers.Add(filteredCountry);
                    }
                }
                // Filtered countries, and the servers inside each, are both ordered by name.
                filteredservers.Sort(delegate (Country a, Country b)
                {
                    return a.Name.CompareTo(b.Name);
                });
                var filteredserverslist = new ObservableCollection<Country>();
                foreach (Country country in filteredservers)
                {
                    country.Servers.Sort(delegate (Server a, Server b)
                    {
                        return a.Name.CompareTo(b.Name);
                    });
                    filteredserverslist.Add(country);
                }
                // When exactly one country remains, its tree item is expanded. The getter runs
                // while the binding is still reading the new list, so item containers may not
                // exist yet. The 50 ms wait and Background dispatcher priority give the TreeView a
                // chance to create them, and items still without a container are skipped.
                if(filteredserverslist.Count == 1)
                {
                    Task.Run(()=>
                    {
                        Thread.Sleep(50);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (var item in treeControl.Items)
                            {
                                DependencyObject container = treeControl.ItemContainerGenerator.ContainerFromItem(item);
                                if (container != null)
                                {
                                    ((TreeViewItem)container).ExpandSubtree();
                                }
                            }
                        }, DispatcherPriority.Background);
                    });
                }

                return filteredserverslist;
            }
            set
            {
                // The setter swaps the live tree. The constructor uses it to start with an empty
                // collection.
                servers = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This list is static, so recorded tags are shared by every instance, and a tag already
        /// added as a section is not added again through another page.
        /// </summary>
        static List<string> Sections = new List<string>();
        bool ShowOnlyFavorites = false;
        /// <summary>
        /// Distinct tags in first-seen order across the live tree.
        /// </summary>
        List<string> Tags;
        /// <summary>
        /// 0 means no tag filter, and a value n selects Tags[n - 1].
        /// </summary>
        int currentTag = 0;
        string searchfilter = "";
        private bool searchFilterFocus = false;
        private TreeView treeControl;
        private SelectLocationPage locationPage;

        private void addTag(string tag)
        {
            bool newTag = true;
            foreach (string item in Tags)
            {
                if (item == tag)
                {
                    newTag = false;
                    break;
                }
            }
            if (newTag)
            {
                Tags.Add(tag);
            }
        }

        /// <summary>
        /// Clears and refills Tags from every server in the live tree in first-seen order, with
        /// addTag dropping repeats.
        /// </summary>
        private void UpdateTags()
        {
            if(Tags == null)
                Tags = new List<string>();
            else
                Tags.Clear();
            foreach (Country country in servers)
            {
                foreach (Server server in country.Servers)
                {
                    foreach (string tag in server.Tags)
                    {
                        addTag(tag);
                    }
                }
            }
        }

        public void OptionsClicked(Page page)
        {
            UpdateTags();
            // The tag list may have shrunk since the index was chosen, so an index past its end
            // falls back to 0, meaning no tag.
            if (currentTag > Tags.Count)
            {
                currentTag = 0;
            }
            // The popup receives the current flag, tag list and index. Its callback stores the new
            // choices, mirrors them into FilteringOptions as a tag name or "", and raises every
            // list so bindings re-filter.
            page.ShowMenuPopup(ShowOnlyFavorites, Tags, currentTag, (showfavs, tagindex) =>
            {
                ShowOnlyFavorites = showfavs;
                currentTag = tagindex;
                FilteringOptions.favoritesOnly = showfavs;
                if (currentTag == 0)
                    FilteringOptions.tag = "";
                else
                    FilteringOptions.tag = Tags[currentTag - 1];
                OnPropertyChanged("NoResults");
                OnPropertyChanged("Servers");
                OnPropertyChanged("FavoriteServers");
                OnPropertyChanged("RecentServers");
                OnPropertyChanged("RecommendedServers");
                OnPropertyChanged("AllServers");
            });
        }

        /// <summary>
        /// Adds a page section for each tag not yet in Sections. A tag is recorded only when
        /// locationPage.AddSection returns true, so a refused tag is tried again on the next call,
        /// and nothing is added when there is no page.
        /// </summary>
        public void updateSections()
        {
            foreach (string tag in Tags)
            {
                bool notInList = true;
                foreach (string item in Sections)
                {
                    if (item == tag)
                    {
                        notInList = false;
                        break;
                    }
                }

                if (notInList && locationPage != null)
                {
                    if (locationPage.AddSection(tag))
                    {
                        Sections.Add(tag);
                    }
                }
            }
        }

        public void RefreshServerList()
        {
            AppCoordinator.DebugOutput("Refreshing server list");
            // Country groups built from the settings list for this refresh only.
            List<Country> countries = new List<Country>();

            SettingsHelper.LoadFavorites();

            foreach (Serverinfo server in SettingsHelper.ServersList)
            {
                bool countryNotExists = true;
                foreach (Country country in countries)
                {
                    // Country codes are compared case-insensitively here, while the later merge
                    // compares them exactly.
                    if (country.CountryCode.ToLower() == server.country.ToLower())
                    {
                        countryNotExists = false;
                        if (server.server_status == 1)
                            country.Servers.Add(new Server(server.id, server.name, server.ip_address, server.country, SettingsHelper.isFavorite(server.id),
                                server.recommended, server.hostname, server.server_status, server.protocols, server.server_load, server.server_load_auto, server.load_range,
                                server.openvpn_port_tcp, server.openvpn_port_udp, server.tags, server.available, server.app_default));
                    }
                }
                // If the first server seen for a code has a status other than 1, it does not
                // create its country; a later server of that code with status 1 does.
                if (countryNotExists)
                {
                    if (server.server_status == 1)
                        countries.Add(new Country()
                        {
                            Name = Country.CodeToName(server.country),
                            CountryCode = server.country,
                            Servers = new List<Server>()
                            {
                                new Server(server.id, server.name, server.ip_address, server.country, SettingsHelper.isFavorite(server.id),
                                server.recommended, server.hostname, server.server_status, server.protocols, server.server_load, server.server_load_auto, server.load_range,
                                server.openvpn_port_tcp, server.openvpn_port_udp, server.tags, server.available, server.app_default)
                            }
                        });
                }
            }

            // Empty means nothing has been loaded yet, or every country was previously removed.
            // The merge works on the live tree in servers, never on the filtered Servers view.
            if (servers.Count == 0)
            {
                // On a first load, the countries and the servers in each are sorted by name before
                // they go into the live tree.
                countries.Sort(delegate (Country a, Country b)
                {
                    return a.Name.CompareTo(b.Name);
                });
                foreach (Country country in countries)
                {
                    country.Servers.Sort(delegate (Models.Server a, Models.Server b)
                    {
                        return a.Name.CompareTo(b.Name);
                    });
                }

                foreach (Country country in countries)
                {
                    servers.Add(country);
                }

            }
            else
            {
                // Later loads merge into the live tree rather than replacing it, keeping the
                // existing Country and Server objects in place. Matching servers are updated with
                // copyServerFrom, and unknown ones are appended.
                for (int i = 0; i < countries.Count; i++)
                {
                    Country incomingCountry = countries[i];

                    bool countryNotExists = true;

                    for (int j = 0; j < servers.Count; j++)
                    {
                        Country myCountry = servers[j];
                        if (incomingCountry.CountryCode == myCountry.CountryCode)
                        {
                            countryNotExists = false;

                            for (int k = 0; k < incomingCountry.Servers.Count; k++)
                            {
                                Server incomingServer = incomingCountry.Servers[k];

                                bool serverNotExists = true;

                                for (int l = 0; l < myCountry.Servers.Count; l++)
                                {
                                    Server myServer = myCountry.Servers[l];
                                    if (incomingServer.ID == myServer.ID)
                                    {
                                        serverNotExists = false;
                                        myServer.copyServerFrom(incomingServer);
                                    }
                                }

                                if (serverNotExists)
                                {
                                    myCountry.Servers.Add(incomingServer);
                                }
                            }

                            // The loop runs backwards, so removing a server missing from the
                            // incoming list does not shift the servers still to be checked.
                            for (int m = myCountry.Servers.Count - 1; m >= 0; m--)
                            {
                                Server myServer = myCountry.Servers[m];
                                bool serverExists = false;

                                for (int n = 0; n < incomingCountry.Servers.Count; n++)
                                {
                                    if (incomingCountry.Servers[n].ID == myServer.ID)
                                        serverExists = true;
                                }

                                if (!serverExists)
                                {
                                    myCountry.Servers.Remove(myServer);
                                }

                            }
                        }
                    }
                    if (countryNotExists)
                    {
                        // A new country is appended at the end, and this path does not re-sort the
                        // country order.
                        servers.Add(incomingCountry);
                    }
                }

                // This loop also runs backwards for removal. Countries missing from the update are
                // dropped, and each remaining country's servers are re-sorted by name, including
                // any just appended.
                for (int i = servers.Count - 1; i >= 0; i--)
                {
                    Country myCountry = servers[i];
                    bool countryExists = false;
                    for (int j = 0; j < countries.Count; j++)
                    {
                        if (countries[j].CountryCode == myCountry.CountryCode)
                        {
                            countryExists = true;
                        }
                    }

                    if (!countryExists)
                    {
                        servers.Remove(myCountry);
                    }
                    else
                    {
                        myCountry.Servers.Sort(delegate (Server a, Server b)
                        {
                            return a.Name.CompareTo(b.Name);
                        });
                    }
                }
            }

            // Tags are rebuilt from the merged tree, and currentTag follows its tag to its new
            // place, or falls back to 0 when no server has that tag any more.
            string tagShown = currentTag == 0 ? null : Tags[currentTag - 1];
            // On the first refresh Tags is still null, so it is created here.
            if (Tags == null)
                Tags = new List<string>();
            else
                Tags.Clear();
            foreach (Country country in servers)
            {
                foreach (Server server in country.Servers)
                {
                    foreach (string tag in server.Tags)
                    {
                        addTag(tag);
                    }
                    // These lists are only added to, so a server dropped from the tree stays in
                    // allServers, recommendedServers and favoriteServers.
                    AddIfNotInList(server, allServers);
                    if (server.Recommended > 0)
                        AddIfNotInList(server, recommendedServers);
                    
                    AddIfNotInList(server, favoriteServers);
                }
            }

            // IndexOf gives -1 for a missing or null tag. A tag that moves from index 2 to 0 takes
            // currentTag from 3 to 1, and a tag that has vanished gives 0.
            currentTag = Tags.IndexOf(tagShown) + 1;

            // Sections follow the rebuilt tags. Then every list is raised again, and
            // OnServerListRefresh fires after those notifications.
            updateSections();

            OnPropertyChanged("NoResults");
            OnPropertyChanged("Servers");
            OnPropertyChanged("AllServers");
            OnPropertyChanged("FavoriteServers");
            OnPropertyChanged("RecentServers");
            OnPropertyChanged("RecommendedServers");
            if(OnServerListRefresh != null)
                OnServerListRefresh();
        }

        public bool SearchFilterFocus
        {
            get => searchFilterFocus;
            set
            {
                searchFilterFocus = value;
                OnPropertyChanged();
            }
        }

        public string SearchFilter
        {
            get => searchfilter;
            set
            {
                searchfilter = value;
                // FilteringOptions receives the trimmed, lower-cased text, the same form the
                // filters compare against.
                FilteringOptions.search = SearchFilter.Trim().ToLower();
                OnPropertyChanged();
                // Every filtered list and NoResults are raised, because each getter reads the
                // search text.
                OnPropertyChanged("Servers");
                OnPropertyChanged("AllServers");
                OnPropertyChanged("FavoriteServers");
                OnPropertyChanged("RecommendedServers");
                OnPropertyChanged("RecentServers");
                OnPropertyChanged("NoResults");
            }
        }


        public SelectLocationViewModel(TreeView treeControl, SelectLocationPage locationPage)
        {
            this.treeControl = treeControl;
            this.locationPage = locationPage;
            // Order matters here: the live tree must exist before RefreshServerList reads
            // servers.Count, and filteredservers must exist before any filtered read.
            Servers = new ObservableCollection<Country>();
            filteredservers = new List<Country>();
            try { 
                // A failure while loading the server list is logged and swallowed, leaving the
                // page with whatever the tree already holds.
                RefreshServerList(); 
            }
            catch (Exception ex) {
                AppCoordinator.DebugOutput("SelectLocationViewModel constructor: " + ex.Message);
            }
        }

        public void ReceiveServerUpdate()
        {
            // An empty list is ignored, because merging an empty update would remove every country
            // already in the tree.
            if (SettingsHelper.ServersList.Count > 0)
            {
                // The refresh runs on the UI dispatcher because it changes bound collections, and
                // Invoke blocks the caller until it is done.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RefreshServerList();

                }, DispatcherPriority.Background);
            }
        }


        /// <summary>
        /// This and the lookups below search the filtered Servers view, so they see only what the
        /// current filters let through.
        /// </summary>
        private Country GetCountryByName(string name)
        {
            foreach (Country country in Servers)
            {
                if (country.Name == name)
                    return country;
            }
            return null;
        }

        private Country GetCountryForServer(Server _server)
        {
            foreach (Country country in Servers)
            {
                foreach (Server server in country.Servers)
                {
                    if (server.Equals(_server))
                    {
                        return country;
                    }
                }
            }
            return null;
        }

        private Server GetServerByName(string name, Country country)
        {
            foreach (Server server in country.Servers)
            {
                if (server.Name == name)
                    return server;
            }
            return null;
        }

        private Server GetFirstFavoriteServer(Country country)
        {
            foreach (Server server in country.Servers)
            {
                if (server.IsFavourite)
                    return server;
            }
            return null;
        }

        /// <summary>
        /// Searches the filtered view by ID and raises OnServerSelect only for a server whose
        /// IsAvailable is 1. An unavailable or unseen ID does nothing.
        /// </summary>
        public void SelectedServerChanged(Int64 serverid)
        {
            foreach (var country in Servers)
            {
                foreach (var server in country.Servers)
                {
                    if(server.ID == serverid)
                    {
                        if (server.IsAvailable == 1)
                        {
                            OnServerSelect(server);
                            return;
                        }

                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName]string property = "")
        {
            if (PropertyChanged != null)
            {
                // A change of AppStrings empties the live tree, raises Servers, then refills the
                // tree, which makes the view rebuild its items so text from the new strings is
                // read again. The AppStrings change itself is raised afterwards.
                if (property == nameof(AppStrings))
                {
                    ObservableCollection<Country> temp = new ObservableCollection<Country>();
                    foreach (var item in servers)
                    {
                        temp.Add(item);
                    }
                    servers.Clear();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(Servers)));
                    foreach (var item in temp)
                    {
                        servers.Add(item);
                    }
                }
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
