// TEMPORARY placeholder, replaced by the llama.cpp stand-in.
static class Program { static int Main(string[] args) { return 0; } }
