namespace FarmHand
{
    // When crop info is added to the game's hover text.
    internal enum InfoMode { Always, FarmModeOnly, Off }

    // The language of FarmHand's own texts; Auto follows the game's.
    internal enum UiLanguage { Auto, English, Korean }
}
