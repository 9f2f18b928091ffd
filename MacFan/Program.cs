using MacFan;

// There is no GUI in this program yet, so --test is its only mode.
if (args is ["--test"])
    return SelfTest.Run();
Console.WriteLine("用法：MacFan --test（无头自检，需以管理员身份运行）");
return 1;
