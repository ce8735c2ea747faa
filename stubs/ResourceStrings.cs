/*
 * Stand-in for the controller build's hidden string table. It never holds the texts: each id gives
 * a placeholder made from the id alone, distinct for every id, so markers that the code compares
 * with each other stay distinct. What needs the real text (the NUT line terminator and list
 * markers, OID text, the licence list pattern, the console command) does not work with it.
 */
public static class ResourceStrings
{
	public static string Get(int id)
	{
		return "#" + id;
	}

	public static string lq(int id)
	{
		return "#" + id;
	}
}
