namespace Calrivel.Models
{
    /// <summary>
    /// A language the program's texts ship in; Direction is "ltr" or "rtl".
    /// </summary>
    public class Language
    {
        public Language(string code, string name, string direction)
        {
            Code = code;
            Name = name;
            Direction = direction;
        }

        public string Code { get; }
        public string Name { get; }
        public string Direction { get; }
    }
}
