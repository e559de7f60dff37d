// Stand-in for BepInEx's interpolated log messages (BepInEx.Core.Logging.Interpolation). The plug-in only imports
// the namespace; it holds the handler that builds an interpolated log message into its text.
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>Builds the text of an interpolated log message, piece by piece.</summary>
    [InterpolatedStringHandler]
    public struct BepInExLogInterpolatedStringHandler
    {
        private readonly StringBuilder _text;

        /// <summary>Starts a message of <paramref name="literalLength"/> literal characters and <paramref name="formattedCount"/> holes.</summary>
        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount)
        {
            _text = new StringBuilder(literalLength + formattedCount * 8);
        }

        /// <summary>Adds literal text.</summary>
        public void AppendLiteral(string s) => _text.Append(s);

        /// <summary>Adds a value as its text.</summary>
        public void AppendFormatted<T>(T t) => _text.Append(t);

        /// <summary>The message built so far.</summary>
        public override string ToString() => _text.ToString();
    }
}
