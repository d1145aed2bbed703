/*
 * Holds one replacement rule: a key to find and the value that replaces it.
 */
namespace HTML_PageBuilder
{
    public class Rule
    {
        public Rule(string keyStr, string valueStr)
        {
            key = keyStr;
            value = valueStr;
        }

        public string key;
        public string value;
    };
}
