namespace At
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (AtGame game = new AtGame())
            {
                game.Run();
            }
        }
    }
}
