/*
 * Four feedback phases; Editing is zero and the default, and Sending is numbered after Sent.
 */
namespace RevitAddin.Core;

public enum FeedbackPhase
{
    Editing,
    Failed,
    Sent,
    Sending,
}
