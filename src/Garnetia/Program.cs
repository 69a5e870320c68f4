namespace Garnetia
{
    class Program
    {
        /// <summary>
        /// This entry point is empty, so running the program does nothing.
        /// </summary>
        static void Main(string[] args)
        {
        }
    }
}
