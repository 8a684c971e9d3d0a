light-pml 1
title Meadow
h1 Meadow
p A small Fennec site, served by the stand-in relay from stubs/fennec/sites/meadow.pat.
link /about About this meadow
link fp://fennec-test.pat/ The test chat
link https://lumen.crest/ Lumen, on the Syteto web
link https://clearnet-stand-in.net/ A page on the open web
h2 Search
form get /search
field q Words to look for
button Search
end
h2 Files
link fp://meadow.pat/files/notes.txt#sha256={sha256:files/notes.txt} notes.txt (checked)
link fp://meadow.pat/files/notes.txt#sha256=0000000000000000000000000000000000000000000000000000000000000000 notes.txt with a wrong hash
