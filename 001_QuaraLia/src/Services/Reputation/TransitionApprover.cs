/*
 * Three kinds of approver for a transition: manager, user or system.
 */
namespace QuaraLia.Services.Reputation;
public enum TransitionApprover { Manager, User, System }
