/*
 * Maps service records, and a response that carries them as a list in success alongside message
 * and error strings.
 */
using System.Collections.Generic;

namespace Calrivel.Models
{
    public class Service
    {
        /// <summary>
        /// Username/Password and username/password are distinct properties that differ only in
        /// case, and each pair is set on its own.
        /// </summary>
        public int PackageId { get; set; }
        public string DomainStatus { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string product_id { get; set; }
        public string billing_cycle { get; set; }
        public long id { get; set; }
        /// <summary>
        /// Dates and amount are strings. Only first_payment_amount is numeric.
        /// </summary>
        public string startdate { get; set; }
        public string nextduedate { get; set; }
        public string termination_date { get; set; }
        public string amount { get; set; }
        public string status { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public float first_payment_amount { get; set; }
        public string paymentmethod { get; set; }
    }
    /// <summary>
    /// It has no access modifier, so it is internal to the assembly.
    /// </summary>
    class ServiceResponse
    {
        public string message { get; set; }
        public string error { get; set; }
        public List<Service> success { get; set; }
    }
}
