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
                float previous = buffer[channelCount, 0];
                for (int count = 1; count < position; count++)
                {
                    // This runs in place, so the unsmoothed left neighbour is kept in previous. For
                    // 0,3,6,9 the result is 1.5,3,6,7.5.
                    float current = buffer[channelCount, count];
                    buffer[channelCount, count]
                        = (previous + current + buffer[channelCount, count + 1]) / 3;
                    previous = current;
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
