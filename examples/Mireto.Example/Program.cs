// The library's example: encrypt, decrypt, check and describe files with MiretoCore.
// The key comes as the library loads it: MIRETO_KEY, else .mireto_key here, else ~/.mireto_key.
using System;
using Mireto;

const string Usage = "usage: encrypt PATH [OUT] | decrypt PATH [OUT] | check PATH | info";

try
{
    string? output = args.Length > 2 ? args[2] : null;
    switch (args.Length > 0 ? args[0] : "")
    {
        case "encrypt" when args.Length > 1:
            Console.WriteLine($"Encrypted: {MiretoCore.EncryptFile(args[1], output)}");
            break;
        case "decrypt" when args.Length > 1:
            Console.WriteLine($"Decrypted: {MiretoCore.DecryptFileTo(args[1], output)}");
            break;
        case "check" when args.Length > 1:
            Console.WriteLine(MiretoCore.IsEncryptedFile(args[1]));
            break;
        case "info":
            foreach (var (name, value) in MiretoCore.GetProductInfo())
                Console.WriteLine($"{name}: {value}");
            break;
        default:
            Console.Error.WriteLine(Usage);
            return 2;
    }
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine($"error: {e.Message}");
    return 1;
}
