namespace IID
{
    /// <summary>
    /// Matches names against patterns in which "*" stands for any run of characters and "?" for
    /// exactly one.
    /// </summary>
    public static class Wildcard
    {
        /// <summary>
        /// Every other character must be equal, case counting, so callers lower-case both sides
        /// where they need to.
        /// </summary>
        public static bool wildcmp(string wild, string text)
        {
            int w = 0, t = 0;
            int starW = -1, starT = 0;
            while (t < text.Length)
            {
                if (w < wild.Length && wild[w] == '*')
                {
                    // The star first covers nothing; on a mismatch it is widened by one character.
                    starW = w++;
                    starT = t;
                }
                else if (w < wild.Length && (wild[w] == '?' || wild[w] == text[t]))
                {
                    w++;
                    t++;
                }
                else if (starW != -1)
                {
                    w = starW + 1;
                    t = ++starT;
                }
                else
                {
                    return false;
                }
            }
            while (w < wild.Length && wild[w] == '*')
            {
                w++;
            }
            return w == wild.Length;
        }
    }
}
