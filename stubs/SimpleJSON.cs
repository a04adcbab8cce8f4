// Stand-in for the SimpleJSON library: the game names its namespace in a using line and calls
// nothing in it.
namespace SimpleJSON
{
}
