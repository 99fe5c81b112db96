// Ürünün kendi sunucusunun yerine geçen sade sunucu (stand-in); istemcinin çağrılarından yazıldı.
Destek.Server.ServerApp.Build(args).Run();
