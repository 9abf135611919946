/*
 * Chat window view model contract: a send command, scroll-to-end requests, and notice of user
 * close.
 */
using System;
using System.Windows.Input;

namespace ZenroTec.Viewer.ViewModels;

internal interface ICaptureChatWindowViewModel
{
    event Action ChatScrollToEndRequested;

    ICommand SendChatMessageCommand { get; }

    void ChatWindowClosedByUser();
}
