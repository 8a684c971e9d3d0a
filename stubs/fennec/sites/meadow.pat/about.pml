light-pml 1
title About Meadow
h1 About
p Meadow grows grass, clover and a few daisies. The grass is cut twice a year.
link / Back to Meadow
