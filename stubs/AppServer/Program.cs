// Stand-in for the application server: dotnet run --project stubs/AppServer -- PORT
using System;
using System.Threading;

AppServer.Servidor servidor = new AppServer.Servidor(int.Parse(args[0]));
servidor.Iniciar();
Console.WriteLine("Servidor de prueba escuchando en 127.0.0.1:" + servidor.Puerto);
Thread.Sleep(Timeout.Infinite);
