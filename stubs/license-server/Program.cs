// TEMPORARY placeholder, replaced by the licence-server stand-in.
static class Program { static int Main(string[] args) { return 0; } }
