namespace DRAVEVIO.Robotics.Paint
{
    /// <summary>
    /// Handles an event with one argument.
    /// </summary>
    public delegate void Handler<T>(T argument);

    /// <summary>
    /// Handles an event with two arguments.
    /// </summary>
    public delegate void Handler<T1, T2>(T1 argument1, T2 argument2);
}
