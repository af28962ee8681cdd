/*
 * Builds, for one section tag, a fresh ObservableCollection of the servers that pass the shared
 * tag, search and favourites settings in FilteringOptions, sorted by name. Convert runs each
 * source server through MatchesCurrentFilters, then sorts and copies the survivors; ConvertBack is
 * unsupported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Calrivel.Classes;
using Calrivel.Models;

namespace Calrivel.Converters
{
    public class ServersFilteringConverter : IValueConverter
    {
        private bool MatchesCurrentFilters(Server server, string sectiontag)
        {
            foreach (string tag in server.Tags)
            {
                // When FilteringOptions.tag is non-empty and differs from sectiontag, no tag
                // passes both checks, so that whole section comes back empty; an empty
                // FilteringOptions.tag lets any tag through.
                if (tag == FilteringOptions.tag || FilteringOptions.tag.Equals(""))
                {
                    if (tag == sectiontag)
                    {
                        // The first tag equal to sectiontag decides the result. An empty search
                        // lets every name pass, because any string contains the empty string.
                        if (server.Name.ToLower().Contains(FilteringOptions.search))
                        {
                            if (FilteringOptions.favoritesOnly)
                            {
                                if (server.IsFavourite)
                                {
                                    return true;
                                }
                                else return false;
                            }
                            return true;
                        }
                        return false;
                    }
                }
            }
            return false;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string tag = (string)parameter;
            ObservableCollection<Server> SourceServers = (ObservableCollection<Server>)value;
            ObservableCollection<Server> FilteredCollection = new ObservableCollection<Server>();

            List<Server> TempSorted = new List<Server>();
            foreach (Server server in SourceServers)
            {                
                if (MatchesCurrentFilters(server, tag)) //check tag and search
                {
                    TempSorted.Add(server);
                }
            }

            // String.CompareTo compares names using the current culture, not ordinally.
            TempSorted.Sort(delegate (Server a, Server b)
            {
                return a.Name.CompareTo(b.Name);
            });

            foreach(Server ser in TempSorted)
            {
                FilteredCollection.Add(ser);
            }

            return FilteredCollection;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
