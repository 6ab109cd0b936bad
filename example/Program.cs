// The start: boots the stand-in game with the plug-in, then runs one input line at a time
// (see Play and README.md) until standard input ends.
Play.Start();
string line;
while ((line = System.Console.ReadLine()) != null) Play.Line(line);
