// Runs the stand-in for the robot controller device until Enter is pressed.
using System;

namespace ControllerStandIn
{
    public static class Program
    {
        /// <param name="args">At most one: how many clients it serves at once (4 when not given)</param>
        public static void Main(string[] args)
        {
            using (ControllerStandIn standIn = new ControllerStandIn(args.Length > 0 ? Int32.Parse(args[0]) : 4))
            {
                standIn.Output = Console.WriteLine;
                Console.WriteLine("Controller stand-in {0} answers on 127.0.0.1; press Enter to stop.", standIn.Guid);
                Console.ReadLine();
            }
        }
    }
}
