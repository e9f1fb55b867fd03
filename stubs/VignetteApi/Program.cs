// Stand-in for the remote vignette API and its CDN: see VignetteServer.
VignetteServer.Create(args).Run();
