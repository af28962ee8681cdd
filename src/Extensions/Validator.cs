using System.Text.RegularExpressions;

namespace Calrivel.Extensions
{
    public static class Validator
    {
        public static bool IsEmailValid(string email)
        {
            return email != null && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// At least six characters, not counting surrounding spaces.
        /// </summary>
        public static bool IsPasswordValid(string password)
        {
            return password != null && password.Trim().Length >= 6;
        }
    }
}
