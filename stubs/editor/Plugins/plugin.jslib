mergeInto(LibraryManager.library, { Hello: function () {} });
