namespace JalneTec.WelvaLio.Contract
{
    public static class BoolParser
    {
        /// <summary>
        /// true/on/1 and false/off/0 in any case, surrounding white space ignored; anything else
        /// gives null.
        /// </summary>
        public static bool? Parse(string? text)
        {
            return text?.Trim().ToLowerInvariant() switch
            {
                "true" or "on" or "1" => true,
                "false" or "off" or "0" => false,
                _ => null
            };
        }
    }
}
