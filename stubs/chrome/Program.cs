// Stand-in for chrome.exe, the RoCat browser, which is not rebuilt here: it opens no window and
// only stays running until it is killed, like a browser the installer has to stop.
Thread.Sleep(Timeout.Infinite);
