namespace RevitAddin.Core;

/// <summary>Whether the user has mouse or keyboard input waiting, so a long pass can yield to it.</summary>
public interface IInputPending
{
    bool UserInputWaiting();
}
