// Stand-in for the phone's launcher: starts the app on the stand-in host, with the text screen on
// standard output and the commands a person gives on standard input.
StandIn.Screen.Run(typeof(TSComm.Android.MainActivity).Assembly, System.Console.In, System.Console.Out);
