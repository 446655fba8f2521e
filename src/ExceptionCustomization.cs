using Lorlenia.Tng.Core;
using Lorlenia.Tng.Messaging;

namespace Lorlenia.Tng.Customizations
{
    /// <summary>
    /// Represents a customization that throws an exception.
    /// </summary>
	public class ExceptionCustomization : Customization
	{
        /// <summary>
        /// Performs the customization.
        /// </summary>
		protected override void DoWork()
		{
            // Always fails, so the handling of a failing customization can be exercised.
            throw new TngException("Alex's Tng Exception");
		}
	}
}
