// Startet die Stand-ins: KNXnet/IP Gateway mit Linie und Produktserver auf http://localhost:8080/.
// Aufruf: [Port] [Benutzerpasswort Geräteauthentifizierungscode] (mit Passwörtern als KNX IP Secure Gateway)
using NKnxGatewayStandIn;
using System;
using System.IO;

String zData = Path.Combine(AppContext.BaseDirectory, "Data");
CStandInLine cLine = CStandInLine.cfnLoad(Path.Combine(zData, "devices.csv"));

using CStandInGateway cGateway = new CStandInGateway(cLine, args.Length > 0 ? Int32.Parse(args[0]) : 3671, "00A612345678", args.Length > 2 ? args[1] : null, args.Length > 2 ? args[2] : null);
using CStandInProductServer cServer = new CStandInProductServer("http://localhost:8080/", Path.Combine(zData, "products.csv"), zData);

Console.WriteLine("Gateway auf 127.0.0.1:" + cGateway.miPort + ", Produktserver auf http://localhost:8080/, Geräte: " + cLine.maDevices.Count);
Console.WriteLine("Enter beendet");
Console.ReadLine();
