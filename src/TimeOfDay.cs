namespace SomedayDesk
{
    /// <summary>The parts of a day; the names are the icons' resource names.</summary>
    internal enum DayPart { Night, Morning, Afternoon, Evening }

    /// <summary>What part of the day it is, for the picture and the wording.</summary>
    internal static class TimeOfDay
    {
        /// <summary>Night 00–04, morning 05–11, afternoon 12–16, evening 17–23.</summary>
        public static DayPart At(int hour) =>
            hour < 5  ? DayPart.Night :
            hour < 12 ? DayPart.Morning :
            hour < 17 ? DayPart.Afternoon : DayPart.Evening;

        /// <summary>
        /// Read from the local clock, so the part follows the machine's time zone.
        /// </summary>
        public static DayPart Now => At(System.DateTime.Now.Hour);

        /// <summary>The greeting on the byline.</summary>
        public static string Greeting(DayPart part) => part switch
        {
            DayPart.Night     => "Good night.",
            DayPart.Morning   => "Good morning.",
            DayPart.Afternoon => "Good afternoon.",
            _                 => "Good evening."
        };

        /// <summary>
        /// The enum member's name is the file name, e.g. "Icons.Morning.png"; renaming a member
        /// changes the resource looked for.
        /// </summary>
        public static string IconResource(DayPart part) => $"Icons.{part}.png";
    }
}
