// Stand-in for the Revit host program: reads an .addin registration and drives the add-in.
return 0;
