// Build staging only (terrain part): own classes of other parts' folders that the terrain files use.
// Each entry goes when the file that declares it comes into the build.
