/*
 * Describes a product response: success wraps a single Product, next to error and message strings.
 * Each Product carries its store identifiers, price and billing details.
 */
using System.Collections.Generic;

namespace Calrivel.Models
{
    public class Products
    {
        public ProductHolder success { get; set; }
        public string error { get; set; }
        public string message { get; set; }
    }
    public class ProductHolder
    {
        public Product product { get; set; }
    }
    public class Product
    {
        public string description { get; set; }
        public string currency { get; set; }
        public int pid { get; set; }
        public string name { get; set; }
        public bool active { get; set; }
        public string appstore_pid { get; set; }
        public string playstore_pid { get; set; }
        /// <summary>
        /// Price is kept as text, and its currency is held in a separate string.
        /// </summary>
        public string price { get; set; }
        public string paytype { get; set; }
        public string billing_cycle { get; set; }
        /// <summary>
        /// Category ids, held as plain integers.
        /// </summary>
        public List<int> categories { get; set; }
    }
}
