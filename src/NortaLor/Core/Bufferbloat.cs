namespace NortaLor.Core
{
    // "Why does my ping spike when my brother downloads something?" When a line
    // fills its buffers the excess traffic sits in the router and your game's
    // packets wait, so ping climbs by tens or hundreds of ms for everyone trying
    // to use that line. Windows can't fix it (it's in the router), but measuring
    // tells the player whether they have the problem and what to do: a QoS rule
    // if the router has one, or pause big downloads while playing.
    public static class Bufferbloat
    {
        // idle vs under load → grade
        public static (string Grade, string Advice) Grade(PingStats idle, PingStats loaded)
        {
            if (!idle.Reachable || !loaded.Reachable)
                return ("?", "The test server did not answer, so no result.");
            // Positive when load adds latency. A negative value (loaded faster than idle) still
            // grades A+, since it is below 5.
            double added = loaded.Avg - idle.Avg;
            // Thresholds are upper bounds, exclusive. For example, idle 20 ms and loaded 85 ms add
            // 65 ms, which grades C.
            string grade = added < 5 ? "A+" : added < 30 ? "A" : added < 60 ? "B" : added < 200 ? "C" : added < 400 ? "D" : "F";

            string advice = "Ping rises by " + added.ToString("0") + " ms when the connection is busy (" + idle.Avg.ToString("0") + " → " + loaded.Avg.ToString("0") + " ms). ";
            // The advice switches at 30 ms, the same line between A and B, so A+ and A get the
            // reassuring text.
            advice += added < 30
                ? "Downloads and streams on your network will hardly affect your games."
                : "Downloads, streams or updates on your network raise your ping in games. Turning on SQM / QoS in your router (if it has it) or pausing big downloads while you play fixes this; Windows settings cannot.";
            return (grade, advice);
        }
    }
}
