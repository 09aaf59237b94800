Module.preRun = Module.preRun || [];
