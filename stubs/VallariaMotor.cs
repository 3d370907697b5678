// Taslak (stand-in): GoodbyeDPI/WinDivert tabanlı VallariaMotor.exe'nin yerine geçer. Gerçek motor bir Windows
// sürücü programıdır ve burada yeniden yazılmaz. Aldığı parametreleri yazar ve kapatılana kadar çalışır.
using System;
using System.Threading;

static class VallariaMotor {
    static void Main(string[] args) {
        Console.WriteLine("VallariaMotor (taslak): " + string.Join(" ", args));
        Thread.Sleep(Timeout.Infinite);
    }
}
