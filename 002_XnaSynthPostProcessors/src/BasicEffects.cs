using System;

namespace XnaSynth.PostProcessors
{
	/// <summary>
	/// This class contains audio post-processors that can manipulate pre-generated audio data.
	/// </summary>
	public class BasicEffects
	{
        /// <summary>
        /// Performs averaging on the pre-generated audio data
        /// </summary>
        /// <param name="buffer">
        /// A <see cref="System.Single"/>
        /// </param>
        public static void Average(float[,] buffer)
        {
            for (int channelCount = 0; channelCount < buffer.GetLength(0); channelCount++)
            {
                int position = buffer.GetLength(1) - 1;
                // Edge values are taken from the unsmoothed samples before the loop overwrites
                // them. Each channel needs at least two samples, or indexing throws.
                float start = (buffer[channelCount, 0] + buffer[channelCount, 1]) / 2;
                float end = (buffer[channelCount, position] + buffer[channelCount, position - 1]) / 2;
                for (int count = 1; count < position; count++)
                {
                    // This runs in place, so count - 1 already holds its smoothed value. For
                    // 0,3,6,9 the result is 1.5,3,6,7.5.
                    buffer[channelCount, count]
                        = (buffer[channelCount, count - 1] + buffer[channelCount, count] + buffer[channelCount, count + 1]) / 3;
                }
                buffer[channelCount, 0] = start;
                buffer[channelCount, position] = end;
            }
        }

        /// <summary>
        /// Performs filtering on the pre-generated audio data
        /// </summary>
        /// <param name="buffer">
        /// A <see cref="System.Single"/>
        /// </param>
        public static void Filter(float[,] buffer, float lowerLimit, float higherLimit)
        {
            for (int channelCount = 0; channelCount < buffer.GetLength(0); channelCount++)
            {
                int position = buffer.GetLength(1);
                for (int count = 0; count < position; count++)
                {
                    // Samples equal to either limit are kept. If lowerLimit exceeds higherLimit,
                    // every sample is zeroed.
                    if (buffer[channelCount, count] < lowerLimit
                            || buffer[channelCount, count] > higherLimit)
                    {
                        buffer[channelCount, count] = 0;
                    }
                }
            }
        }
	}
}
