namespace RevitAddin.Core;

public enum ReplaceOrder
{
    DeleteFirst,
    CreateFirst,
    DeleteThenCreate = DeleteFirst,
}
